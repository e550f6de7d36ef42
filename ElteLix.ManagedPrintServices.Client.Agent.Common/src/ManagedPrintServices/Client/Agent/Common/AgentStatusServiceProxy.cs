/*
 * Opens channels to the agent service's local status endpoint over a named pipe. One channel
 * factory is built on first use and reused for every later channel until disposal.
 */
using System;
using System.ServiceModel;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common
{
    /// <summary>
    /// Client of the agent service's local status service (net.pipe).
    /// </summary>
    public sealed class AgentStatusServiceProxy : IDisposable
    {
        public const string Address = "net.pipe://localhost/ElteLix/Agent/Service/AgentStatus";

        private ChannelFactory<IAgentStatusService> factory;

        public IAgentStatusService GetProxy()
        {
            if (this.factory == null)
            {
                // Replies larger than 1,048,576 bytes are rejected.
                var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { MaxReceivedMessageSize = 1024 * 1024 };
                this.factory = new ChannelFactory<IAgentStatusService>(binding, new EndpointAddress(Address));
            }

            return this.factory.CreateChannel();
        }

        public void Dispose()
        {
            // Abort tears the factory down without a graceful close; after this, GetProxy builds a
            // new factory.
            this.factory?.Abort();
            this.factory = null;
        }
    }
}
