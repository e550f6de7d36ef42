/*
 * A WCF service contract whose operations let local programs read agent status, refresh
 * configuration, look up a task's next run time, start the latest update, and exchange SNMPv3 and
 * discovery configuration. Four operations match IAgentStatusHostApplication members by name and
 * signature.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts
{
    /// <summary>
    /// The agent service's local status service (net.pipe), used by the configuration, discovery
    /// and monitor programs.
    /// </summary>
    [ServiceContract(Namespace = AgentDataContract.Namespace)]
    public interface IAgentStatusService
    {
        [OperationContract]
        AgentStatus GetAgentStatus();

        [OperationContract]
        void RefreshConfiguration();

        [OperationContract]
        DateTime GetNextScheduleTime(string taskName);

        [OperationContract]
        void ApplyLatestUpdate(int initiatorSessionId);

        /// <summary>
        /// Takes only a DiscoveryConfiguration, not the other DeviceTaskConfiguration kinds,
        /// together with the SNMPv3 credential sets.
        /// </summary>
        [OperationContract]
        void UploadDiscoveryConfiguration(DiscoveryConfiguration configuration, IEnumerable<SnmpV3Configuration> v3Configurations);

        [OperationContract]
        IEnumerable<SnmpV3Configuration> GetSnmpV3Configurations();
    }
}
