using System;
using System.Collections.Concurrent;
using System.Linq;
using ElteLix.PrintAgent.Logging;
using Newtonsoft.Json.Linq;
using ElteLix.PrintAgent.Interop;
using System.ServiceModel;
using System.Security.Principal;
using ElteLix.PrintAgent;
using System.Collections.Specialized;
using ElteLix.SecurePullPrint.Service;
using ElteLix.PrintAgent.WebHostSlim;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.DirectoryServices.AccountManagement;

namespace ElteLix.PrintAgent.PolicyService
{
    [ServiceBehavior
    (
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple
    )]
    public sealed class PolicyService : IPolicyService, WebServiceHostSlim.IAuthenticationProvider
    {
        public PolicyService(IPolicyNotificationStore notificationStore)
        {
            PolicyNotificationStore = notificationStore;
        }


        public JObject GetPolicyNotification(string jobId, string userName, string domain)
        {
            Logger.LogVerbose("GetPolicyNotification - jobId = '{0}', user = '{1}', domain = '{2} - SPP Fields are currently fetched from SPP Server'", jobId, userName, domain);
            ValidateRemoteUser(userName, domain);
            JObject policy = PolicyNotificationStore.GetNotificationDetails(jobId, userName, domain);

            return policy;
        }

        public void SendUserPolicyResponse(string jobId, string userName, string domain, SendPolicyResponseRequest response)
        {
            Logger.LogVerbose("SendUserPolicyResponse - jobId = '{0}', user = '{1}', domain = '{2}', Cancel = '{3}'", jobId, userName, domain, response.Cancel);
            ValidateRemoteUser(userName, domain);

            PolicyNotificationStore.SetNotificationResponse(jobId, userName, domain, response.Cancel);
        }


        public JObject GetAuthentication(string jobId, string userName, string domain)
        {
            Logger.LogVerbose("GetPolicyAuthentication - jobId = '{0}', user = '{1}', domain = '{2} - SPP Fields are currently fetched from SPP Server'", jobId, userName, domain);
            ValidateRemoteUser(userName, domain);
            JObject authentication = PolicyNotificationStore.GetAuthenticationDetails(jobId, userName, domain);

            return authentication;
        }

        public void SendAuthenticationResponse(string jobId, string userName, string domain, SendAuthenticationResponseRequest response)
        {
            Logger.LogVerbose("SendAuthentication Response - jobId = '{0}', user = '{1}'", jobId, userName);
            ValidateRemoteUser(userName, domain);

            PolicyNotificationStore.SetAuthenticationResponse(jobId, userName, domain, response.userSuppliedId, response.password);
        }

        /// <summary>
        /// Only the user name is compared, ignoring case; the domain argument is logged but not
        /// checked. Because Authenticate names the principal after the uppercased user name without
        /// its domain, requests must pass the bare user name.
        /// </summary>
        private void ValidateRemoteUser(string username, string domain)
        {
            Logger.LogVerbose("ValidateRemoteUser: '{0}', '{1}'", username, domain);
            //The principal policy will be determined by the servive authentication/autorization manager.
            Logger.LogVerbose("ValidateRemoteUser: userpolicy = " + System.Threading.Thread.CurrentPrincipal.GetType().FullName);
            if (string.Compare(username, WebServiceHostSlim.OperationContext.Current.RemoteUser.Identity.Name, StringComparison.OrdinalIgnoreCase) != 0)
            {
                Logger.LogError("Username did not match expected");
                throw new FaultException("Username did not match expected");
            }
        }

        string WebServiceHostSlim.IAuthenticationProvider.GetAuthenticateHeaderValue(Uri requestUri) => "Basic realm=\"localhost\"";

        IPrincipal WebServiceHostSlim.IAuthenticationProvider.Authenticate(Uri requestUri, NameValueCollection headers)
        {
            var authorizationHeader = headers.Get("Authorization");
            if (authorizationHeader == null)
            {
                return null;
            }

            var authHeader = authorizationHeader.DecodeFromBase64();
            if (authHeader == null)
            {
                return null;
            }
            var authHeaderDec = authHeader.Split(new[] { ':' }, 2);
            if (authHeaderDec.Length < 2)
            {
                return null;
            }
            var username = authHeaderDec[0].ToUpper();
            var password = authHeaderDec[1];
            var usernameDecoded = username.Split(new char[] { '\\' });
            if (usernameDecoded.Length < 2)
            {
                return null;
            }
            var usernameNoDomain = usernameDecoded[1];
            var usernameDomain = usernameDecoded[0];

            var isValid = new System.DirectoryServices.AccountManagement.PrincipalContext(ContextType.Domain, usernameDomain).ValidateCredentials(usernameNoDomain, password, ContextOptions.Negotiate);

            return isValid ? new GenericPrincipal(new GenericIdentity(usernameNoDomain), new[] { string.Empty }) : null;
        }

        private IPolicyNotificationStore PolicyNotificationStore { get; set; }
    }
}
