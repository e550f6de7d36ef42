using Evritro.Mps.JsonRpc;
using Evritro.Mps.JsonRpc.WebSockets;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace ElteLix.ManagedPrintServices.Client.Agent.CloudConnector
{
    internal sealed class CloudConnector : ICloudConnector
    {
        private readonly IWebSocketExchangeClient webSocketExchangeClient;


        /// <summary>
        /// Runs once per process. The redirect is global, so every user of the JSON-RPC library in
        /// this process logs through the agent logger.
        /// </summary>
        static CloudConnector()
        {
            // The common library needs to log to our own Agent logs, by default all calls to 
            // the Logger method will use the Common librarys static Logger method, 
            // so we redirect it to ours (below)
            Evritro.Mps.JsonRpc.Logger.Redirect = (logData) =>
            {
                Common.Logging.Logger.Log("[SiteConnector] {0}", logData.Message);
            };
        }


        public CloudConnector(IWebSocketExchangeClient webSocketExchangeClient, IClientSiteService serviceImpl)
        {
            this.webSocketExchangeClient = webSocketExchangeClient ?? throw new ArgumentNullException(nameof(webSocketExchangeClient));

            var serviceHost = new JsonRpcServiceHost<IClientSiteService>(serviceImpl);

            // The handler is registered before Start, so requests arriving as soon as the socket
            // connects are already served.
            webSocketExchangeClient.AddRemoteRequestHandler(serviceHost);
        }

        public void Start()
        {
            webSocketExchangeClient.Start();
        }

        public void Stop()
        {
            webSocketExchangeClient.Stop();
        }
    }
}
