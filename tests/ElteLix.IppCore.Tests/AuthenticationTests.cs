/*
 * Checks HTTP Basic authentication on the fixture's IPP server. The constructor installs an
 * authenticator on the shared printer that accepts any user name whose password is "secret". Post
 * sends a Create-Job with an optional Basic header and returns the HTTP status, the challenge
 * header and, only on 200, the decoded IPP reply. The test covers no credentials, wrong ones,
 * right ones, and a query sent without any.
 */
using System;
using System.Net;
using ElteLix.IppCore.Client;
using Xunit;

namespace ElteLix.IppCore.Tests
{
    /// <summary>
    /// HTTP Basic through IUserAuthenticator: 401 without credentials, 403 when refused.
    /// </summary>
    public class AuthenticationTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture fx;
        public AuthenticationTests(ServerFixture fx)
        {
            this.fx = fx;
            // Runs before each test in this class and changes the class's shared fixture printer,
            // so the authenticator stays in place for the other tests in this class.
            fx.Server.Printer.UserAuthenticator = new PasswordAuthenticator();
        }

        class PasswordAuthenticator : IUserAuthenticator
        {
            public UserAuthenciationMode Mode => UserAuthenciationMode.Basic;
            /// <summary>
            /// Returning null refuses the user, which the server answers with 403. Otherwise the
            /// name comes back prefixed with "DOMAIN\".
            /// </summary>
            public string Authenticate(CallContext callContext) =>
                callContext.BasicCredential.Password == "secret" ? "DOMAIN\\" + callContext.BasicCredential.UserName : null;
        }

        HttpStatusCode Post(string userName, string password, out IppMessage reply, out string challenge)
        {
            var m = IppServerTests.Request(fx, IppOperation.CreateJob);
            var req = (HttpWebRequest)WebRequest.Create(fx.HttpUri);
            req.Method = "POST";
            req.ContentType = "application/ipp";
            if (userName != null)
                req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userName + ":" + password));
            var bytes = m.GetBytes();
            using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            HttpWebResponse resp;
            // HttpWebRequest throws for non-success statuses; the 401 or 403 response travels on
            // the exception.
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) { resp = (HttpWebResponse)ex.Response; }
            using (resp)
            {
                challenge = resp.Headers["WWW-Authenticate"];
                // Error responses carry no IPP body to parse.
                reply = resp.StatusCode == HttpStatusCode.OK ? new IppMessage(resp.GetResponseStream()) : null;
                return resp.StatusCode;
            }
        }

        [Fact]
        public void BasicAuthentication_401_403_Accepted()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, Post(null, null, out _, out var challenge));
            Assert.Equal("Basic realm=\"TestPrinter\"", challenge);
            Assert.Equal(HttpStatusCode.Forbidden, Post("bob", "wrong", out _, out _));
            Assert.Equal(HttpStatusCode.OK, Post("bob", "secret", out var reply, out _));
            Assert.Equal(IppStatusCode.StatusOk, reply.StatusCode);
            // Queries are not authenticated.
            Assert.Equal(IppStatusCode.StatusOk, IppClient.Send(fx.HttpUri, IppServerTests.Request(fx, IppOperation.GetJobs), null).StatusCode);
        }
    }
}
