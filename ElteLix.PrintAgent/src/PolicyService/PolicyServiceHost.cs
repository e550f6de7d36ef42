/*
 * Hosts a PolicyService on a local HTTP endpoint next to a named pipe channel.
 * PolicyServiceHostFactory builds one shared PolicyServiceHost on first initialization, defaulting
 * to a loopback endpoint on port 9191 and to the PolicyNotificationService singleton as the store.
 * Instance throws until InitializeInstance has run. Start opens the web host and then the pipe
 * channel, and Stop closes both.
 */
using ElteLix.PrintAgent.Logging;
using ElteLix.SecurePullPrint.Service;
using ElteLix.PrintAgent.WebHostSlim;
using System;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Web;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Interop;

namespace ElteLix.PrintAgent.PolicyService
{
    public class PolicyServiceHost
    {
        public PolicyServiceHost(IPolicyService policyService, Uri baseUri)
        {
            PolicyService = policyService;
            BaseUrI = baseUri;
            // The pipe name is a static setting, assigned here before the channel is created.
            NamedPipeChannel.PipeName = PolicySppSessionTicketGrantingPipePipeName;

            namedPipeChannel = new NamedPipeChannel();
        }

        public void Start()
        {
            Logger.LogVerbose("PolicyServiceHost: Creating webhost for base URL '{0}'", BaseUrI);

            serviceHost = new WebServiceHostSlim(PolicyService, BaseUrI);
            
            serviceHost.Open();
            namedPipeChannel.Start();
        }

        /// <summary>
        /// The web host is closed only once because its field is cleared; the pipe channel's Stop
        /// runs on every call.
        /// </summary>
        public void Stop()
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
                serviceHost = null;
            }
            namedPipeChannel.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        private IPolicyService PolicyService { get; set; }

        private Uri BaseUrI { get; set; }

        public int Port { get { return BaseUrI.Port; } }

        NamedPipeChannel namedPipeChannel = null;
        public const string PolicySppSessionTicketGrantingPipePipeName = "PolicySppSessionTicketGrantingPipe";
        WebServiceHostSlim serviceHost = null;
    }

    public static class PolicyServiceHostFactory
    {
        public const int DefaultPort = 9191;
        /// <summary>
        /// Evaluated once at type initialization; FindAvailablePort returns its argument, so the
        /// endpoint uses port 9191.
        /// </summary>
        readonly static string DefaultServiceEndpoint = String.Format("http://127.0.0.1:{0}/PrintAgent", FindAvailablePort(DefaultPort));

        /// <summary>
        /// Only the first call has effect; later calls keep the existing host, even with other
        /// arguments. A null baseUri falls back to the default endpoint, and a null store falls
        /// back to the notification service singleton.
        /// </summary>
        public static void InitializeInstance(IPolicyNotificationStore policyNotificationStore, Uri baseUri = null)
        {
            if (instance == null)
            {
                if (baseUri == null)
                {
                    var uriBuilder = PolicyServiceUriBuilder;
                    baseUri = new Uri(uriBuilder.ToString());
                }
                if (policyNotificationStore == null)
                {
                    policyNotificationStore = PolicyNotificationService.PolicyNotificationService.Instance;
                }
                var policyService = new PolicyService(policyNotificationStore);
                instance = new PolicyServiceHost(policyService, baseUri);
            }
        }

        public static PolicyServiceHost Instance
        {
            get
            {
                if (instance == null)
                {
                    throw new InvalidOperationException("PolicyServiceHost not initialized");
                }
                return instance;
            }
        }

        /// <summary>
        /// The default endpoint already carries an explicit port, 9191, which FindAvailablePort
        /// returns unchanged.
        /// </summary>
        private static UriBuilder PolicyServiceUriBuilder
        {
            get
            {
                // ServiceBaseUrl is something like http://127.0.0.1:$port/$service when self self hosting
                // or http://127.0.0.1/$service when using IIS / ASP Hosting via web.Debug.config transform;
                // which at anyrate the following will cope with:

                string serviceBaseUrl = DefaultServiceEndpoint;

                UriBuilder uriBuilder = new UriBuilder(serviceBaseUrl);

                // if the user has specified a port number in the service url, use it for this service
                if (uriBuilder.Port == -1)
                {
                    uriBuilder.Port = FindAvailablePort(DefaultPort);
                }
                else
                {
                    uriBuilder.Port = FindAvailablePort(uriBuilder.Port);
                }
                return uriBuilder;
            }
        }

        private static int FindAvailablePort(int defaultPort)
        {
            return defaultPort;
        }

        public static bool IsInitialized
        {
            get { return instance != null; }
        }

        private static PolicyServiceHost instance;
    }

}
