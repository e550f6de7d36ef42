/*
 * Declares the host members the status service relies on: the agent's name and versions, the
 * external schedule, update state and an update trigger, display state, task execution histories,
 * and configuration calls. RefreshConfiguration, ApplyLatestUpdate, GetSnmpV3Configurations and
 * UploadDiscoveryConfiguration share their names and signatures with IAgentStatusService
 * operations.
 */
using System;
using System.Collections.Generic;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts
{
    /// <summary>
    /// What the status service needs from the program hosting it (the agent service).
    /// </summary>
    public interface IAgentStatusHostApplication
    {
        string AgentName { get; }

        Version AgentRulesVersion { get; }

        Version LatestAgentVersion { get; }

        TaskSchedule ExternalSchedule { get; }

        bool IsUpdateRunning { get; }

        void ApplyLatestUpdate(int initiatorSessionId);

        string GetAgentStateForDisplay();

        IEnumerable<SnmpV3Configuration> GetSnmpV3Configurations();

        /// <summary>
        /// Task execution histories, each list filed under a string key.
        /// </summary>
        Dictionary<string, IEnumerable<TaskExecutionHistory>> GetTaskExecutionHistories();

        void RefreshConfiguration();

        void UploadDiscoveryConfiguration(DiscoveryConfiguration configuration, IEnumerable<SnmpV3Configuration> v3Configurations);
    }
}
