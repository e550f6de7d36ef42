/*
 * Runs WebSocketExchangeClient against TestWebSocketServer over loopback. After connecting, the
 * server sends a binary "RoutingKeyPlease" message, optionally with a nonce line. The client
 * answers with a binary message holding the routing key, a signed line and client info JSON. The
 * tests show reconnection after a normal server close, no quick reconnection after a "Forbidden"
 * close, a close frame from Stop, and dispatch of text-frame JSON-RPC requests to a registered
 * service host, including error replies and an unanswered Id 0.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritro.Mps.JsonRpc.Tests
{
    public class WebSocketExchangeClientTests
    {
        /// <summary>
        /// Signing just prefixes "signed:", so the tests can see exactly which text was signed.
        /// </summary>
        sealed class TagAuthorization : IAuthorizationProvider
        {
            public string GetAuthorization(string tag) => "signed:" + tag;
        }

        static WebSocketExchangeClient NewClient(TestWebSocketServer server)
        {
            // Mono closes its netlink socket by bare fd when Stop removes the last NetworkAddressChanged handler;
            // the receive left pending on it then lands on the next socket given that fd and can kill the test
            // host. Mono also swaps in a fresh watcher after each removal, so each client gets a kept handler.
            NetworkChange.NetworkAddressChanged += delegate { };
            // The trailing 7 shows up as "#7" appended to the routing key in the client's reply.
            return new WebSocketExchangeClient(server.Uri, "customer#device-scout-group#agent", () => null, false, 7)
            {
                AuthorizationProvider = new TagAuthorization(),
                AdditionalClientInfoProvider = () => new Dictionary<string, string> { { "ClientType", "DeviceScout" } },
            };
        }

        /// <summary>
        /// The request goes out as a binary frame and a binary reply is required; its lines are the
        /// routing key, the signature and the client info JSON.
        /// </summary>
        static string[] AnswerRoutingKeyPlease(TestConnection connection, string request)
        {
            connection.SendBinary(request);
            var reply = connection.Receive();
            Assert.Equal(2, reply.Opcode);
            return reply.Text.Split('\n');
        }

        [Fact]
        public void Start_SendsRoutingInfo_ReconnectsAfterServerClose_StopCloses()
        {
            using (var server = new TestWebSocketServer())
            using (var client = NewClient(server))
            {
                // A one-second reconnect delay lets the next Accept, with its default 10-second
                // timeout, see the reconnection.
                client.ReconnectDelayInSeconds = 1;
                client.Start();
                using (var first = server.Accept())
                {
                    // "nonce-1" is the tag line that the client signs.
                    var lines = AnswerRoutingKeyPlease(first, "RoutingKeyPlease\nnonce-1");
                    Assert.Equal("RoutingKey:customer#device-scout-group#agent#7", lines[0]);
                    Assert.Equal("signed:nonce-1", lines[1]);
                    var info = JObject.Parse(lines[2]);
                    Assert.Equal("DeviceScout", (string)info["ClientType"]);
                    // The reported IpAddress is the local address of the loopback connection.
                    Assert.Equal("127.0.0.1", (string)info["IpAddress"]);
                    Assert.NotNull(info["ConnectorVersion"]);

                    // The client answers the server's close with its own close frame, then
                    // reconnects after the delay.
                    first.SendClose("maintenance");
                    Assert.Equal(8, first.Receive().Opcode);
                }

                using (var second = server.Accept())
                {
                    Assert.NotNull(second);
                    // Without a tag line the routing line itself is signed.
                    var lines = AnswerRoutingKeyPlease(second, "RoutingKeyPlease");
                    Assert.Equal("signed:RoutingKey:customer#device-scout-group#agent#7", lines[1]);

                    // Stop closes the live connection, which the server sees as a close frame.
                    client.Stop();
                    Assert.Equal(8, second.Receive().Opcode);
                }
            }
        }

        [Fact]
        public void ForbiddenClose_DoesNotReconnectSoon()
        {
            using (var server = new TestWebSocketServer())
            using (var client = NewClient(server))
            {
                // With no delay, only the "Forbidden" reason can keep the client from reconnecting
                // within the two seconds checked below.
                client.ReconnectDelayInSeconds = 0;
                client.Start();
                using (var connection = server.Accept())
                {
                    connection.SendClose("Forbidden");
                    Assert.Equal(8, connection.Receive().Opcode);
                }
                // A null from a two-second Accept means no new connection arrived.
                Assert.Null(server.Accept(2000));
            }
        }

        [Fact]
        public void ServerRequests_AreDispatchedToTheServiceAndAnswered()
        {
            var service = new TestService();
            using (var server = new TestWebSocketServer())
            using (var client = NewClient(server))
            {
                // The service handler is registered before Start, so it is in place for the first
                // request.
                client.AddRemoteRequestHandler(new JsonRpcServiceHost<ITestService>(service));
                client.Start();
                using (var connection = server.Accept())
                {
                    // Each call sends a text frame and expects a text reply whose body is the
                    // JSON-RPC response.
                    JObject Call(string request)
                    {
                        connection.SendText(request);
                        var reply = connection.Receive();
                        Assert.Equal(1, reply.Opcode);
                        return JObject.Parse(reply.Text);
                    }

                    var ok = Call("{\"Id\":11,\"Method\":\"Add\",\"Params\":{\"a\":2,\"b\":3}}");
                    Assert.Equal(11, (int)ok["Id"]);
                    Assert.Equal(5, (int)ok["Result"]);
                    Assert.Null(ok["Error"]);

                    // A missing "b" gives InvalidParams, an unknown method gives MethodNotFound,
                    // and a thrown exception gives ServerError with its message.
                    Assert.Equal((int)JsonRpcErrorCode.InvalidParams, (int)Call("{\"Id\":12,\"Method\":\"Add\",\"Params\":{\"a\":2}}")["Error"]["Code"]);
                    Assert.Equal((int)JsonRpcErrorCode.MethodNotFound, (int)Call("{\"Id\":13,\"Method\":\"Nope\"}")["Error"]["Code"]);
                    var failed = Call("{\"Id\":14,\"Method\":\"Fail\",\"Params\":{\"why\":\"boom\"}}");
                    Assert.Equal((int)JsonRpcErrorCode.ServerError, (int)failed["Error"]["Code"]);
                    Assert.Equal("boom", (string)failed["Error"]["Message"]);

                    // Id 0 is a broadcast: served, but not answered, so the next reply is for Id 15.
                    connection.SendText("{\"Id\":0,\"Method\":\"Notify\",\"Params\":{\"text\":\"all\"}}");
                    // No reply arrives for Id 0, so the test waits on the service's event to know
                    // Notify has run.
                    Assert.True(service.Notified.Wait(10000));
                    Assert.Equal(15, (int)Call("{\"Id\":15,\"Method\":\"Ping\",\"Params\":{\"message\":\"x\"}}")["Id"]);
                }
            }
        }
    }
}
