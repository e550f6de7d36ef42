/*
 * Data contracts for the agent's status: AgentStatus bundles an AgentInfo with the latest known
 * version, the update flags and per-task schedules and execution histories.
 * Utility.GetAgentDefaultInformation fills AgentInfo's version, host name, operating system and
 * IPv4 fields, and leaves AgentState, AgentRulesVersion and DevicesFilteredDuringLastDiscovery at
 * their defaults.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.TaskFramework;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts
{
    /// <summary>
    /// Snapshot of the agent service state returned by <see cref="IAgentStatusService.GetAgentStatus"/>.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class AgentStatus
    {
        [DataMember]
        public string AgentName { get; set; }

        [DataMember]
        public AgentInfo AgentInfo { get; set; }

        [DataMember]
        public string LatestAgentVersion { get; set; }

        [DataMember]
        public bool IsUpdateAvailable { get; set; }

        [DataMember]
        public bool CanManualUpdate { get; set; }

        /// <summary>
        /// The initializer only runs when the object is built in code; DataContractSerializer does
        /// not run initializers when deserializing, so a received status without this member has
        /// null here, and the same holds for TaskExecutionHistories.
        /// </summary>
        [DataMember]
        public Dictionary<string, DateTime> TaskSchedules { get; set; } = new Dictionary<string, DateTime>();

        [DataMember]
        public Dictionary<string, IEnumerable<TaskExecutionHistory>> TaskExecutionHistories { get; set; } = new Dictionary<string, IEnumerable<TaskExecutionHistory>>();
    }

    /// <summary>
    /// Agent and host information, reported to the server by the health report and shown by the monitor.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class AgentInfo
    {
        [DataMember]
        public string AgentState { get; set; }

        [DataMember]
        public string AgentVersion { get; set; }

        [DataMember]
        public string AgentRulesVersion { get; set; }

        [DataMember]
        public string NetworkHostName { get; set; }

        /// <summary>
        /// GetAgentDefaultInformation takes this and the mask and gateway from the first up,
        /// non-loopback adapter with an IPv4 address, preferring adapters with an IPv4 gateway; all
        /// three stay null when none is found or reading fails.
        /// </summary>
        [DataMember]
        public string IPv4Address { get; set; }

        [DataMember]
        public string IPv4SubnetMask { get; set; }

        [DataMember]
        public string IPv4Gateway { get; set; }

        [DataMember]
        public string OperatingSystem { get; set; }

        [DataMember]
        public int DevicesFilteredDuringLastDiscovery { get; set; }
    }
}
