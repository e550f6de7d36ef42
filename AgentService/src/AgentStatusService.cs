/*
 * Serves agent status requests for a single shared service instance, so every client call goes
 * through the same object and the same host application. Most operations pass straight through to
 * IAgentStatusHostApplication. GetAgentStatus builds a new snapshot on each call from host values,
 * the configured product version and the external task schedule. Schedule times are computed from
 * the current UTC time with NextUtcTimeForAction and returned in local time. DateTime.MinValue
 * means "no time": the task is disabled, absent, or no schedule exists.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent
{
    using System;
    using System.Linq;
    using System.ServiceModel;
    using ElteLix.AssetManagement.Library.TaskFramework;
    using ElteLix.ManagedPrintServices.Client.Agent.Common;
    using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
    using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
    using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;

    /// <summary>
    /// Implements the agent status service that manages api access to the agent service.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public sealed class AgentStatusService : IAgentStatusService, IDisposable
    {
        /// <summary>
        /// Shared by all callers, because InstanceContextMode.Single keeps one service instance for
        /// every client session.
        /// </summary>
        private readonly IAgentStatusHostApplication hostApplication;

        public AgentStatusService(IAgentStatusHostApplication hostApplication)
        {
            this.hostApplication = hostApplication;
        }

        /// <inheritdoc/>
        public AgentStatus GetAgentStatus()
        {
            return GetCurrentAgentStatus();
        }

        /// <inheritdoc/>
        public void RefreshConfiguration()
        {
            hostApplication.RefreshConfiguration();
        }

        /// <inheritdoc/>
        public DateTime GetNextScheduleTime(string taskName)
        {
            // A null or empty task name, or a missing external schedule, returns MinValue instead
            // of throwing.
            if (!string.IsNullOrEmpty(taskName) && hostApplication.ExternalSchedule != null)
            {
                return GetNextScheduleTime(hostApplication.ExternalSchedule, taskName);
            }

            return DateTime.MinValue;
        }

        /// <inheritdoc/>
        public void ApplyLatestUpdate(int clientSessionId)
        {
            hostApplication.ApplyLatestUpdate(clientSessionId);
        }

        /// <inheritdoc/>
        public void UploadDiscoveryConfiguration(DiscoveryConfiguration configuration, System.Collections.Generic.IEnumerable<SnmpV3Configuration> v3Configurations)
        {
            hostApplication.UploadDiscoveryConfiguration(configuration, v3Configurations);
        }

        /// <inheritdoc/>
        public System.Collections.Generic.IEnumerable<SnmpV3Configuration> GetSnmpV3Configurations()
        {
            return hostApplication.GetSnmpV3Configurations();
        }

        public bool IsStopped { get; set; }

        public void Dispose()
        {
            // nothing to do.
        }

        private AgentStatus GetCurrentAgentStatus()
        {
            var latestAgentVersion = hostApplication.LatestAgentVersion;
            // The TaskSchedules dictionary set here is a placeholder that is replaced further
            // down.
            var status = new AgentStatus
            {
                AgentName = hostApplication.AgentName,
                AgentInfo = Utility.GetAgentDefaultInformation(),
                TaskSchedules = new System.Collections.Generic.Dictionary<string, DateTime>(),
                LatestAgentVersion = latestAgentVersion.ToString(),
            };

            // AgentInfo comes from Utility and is then filled in with values only the host
            // application knows.
            status.AgentInfo.AgentRulesVersion = hostApplication.AgentRulesVersion.ToString();

            // An update is reported only when the latest known version is strictly newer than the
            // installed product version.
            status.IsUpdateAvailable = latestAgentVersion > AgentConfiguration.Instance.Product.Version;
            // A manual update is offered only while no update is already running.
            status.CanManualUpdate = !hostApplication.IsUpdateRunning;

            status.TaskSchedules = GetScheduleStatus(hostApplication.ExternalSchedule);
            status.TaskExecutionHistories = hostApplication.GetTaskExecutionHistories();
            status.AgentInfo.AgentState = hostApplication.GetAgentStateForDisplay();

            return status;
        }

        private System.Collections.Generic.Dictionary<string, DateTime> GetScheduleStatus(TaskSchedule extSchedule)
        {
            var scheduleStatus = new System.Collections.Generic.Dictionary<string, DateTime>();
            // A null schedule gives an empty dictionary, never null.
            if (extSchedule != null)
            {
                // All tasks are evaluated against one captured instant, so their next times are
                // consistent with each other.
                var now = DateTime.UtcNow;
                foreach (var task in extSchedule)
                {
                    // Disabled tasks map to MinValue. Two tasks with the same name make
                    // Dictionary.Add throw, and that exception leaves GetAgentStatus.
                    scheduleStatus.Add(
                        task.Name,
                        task.Schedule.Enabled ? (task.Schedule.NextUtcTimeForAction(now).ToLocalTime()) : DateTime.MinValue);
                }
            }

            return scheduleStatus;
        }

        private DateTime GetNextScheduleTime(TaskSchedule extSchedule, string taskName)
        {
            var result = DateTime.MinValue;
            // The lookup ignores case and takes the first matching task. Keys in GetScheduleStatus
            // keep the exact task names.
            var task = extSchedule.FirstOrDefault(s => taskName.Equals(s.Name, StringComparison.OrdinalIgnoreCase));
            if (task != null && task.Schedule.Enabled)
            {
                result = task.Schedule.NextUtcTimeForAction(DateTime.UtcNow).ToLocalTime();
            }

            return result;
        }
    }
}
