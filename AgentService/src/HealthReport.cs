using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using System;
using System.IO;
using System.Threading;
using static ElteLix.ManagedPrintServices.Client.Agent.UpdatesProcessing;
using DisplayNameAttribute = ElteLix.ManagedPrintServices.Client.Agent.Common.DisplayNameAttribute;

namespace ElteLix.ManagedPrintServices.Client.Agent
{
    /// <summary>
    /// Scheduled task that reports agent health and details to the cloud service and starts any
    /// update that the reply offers.
    /// </summary>
    internal sealed class HealthReport : ITaskActionExecutionHandler
    {
        public IAgentService AgentService { get; }

        public const string TaskName = "HealthReport";


        public HealthReport(IAgentService agentService)
        {
            AgentService = agentService ?? throw new ArgumentNullException(nameof(agentService));
        }



        public void Execute(object configuration, CancellationTokenSource cancellationTokenSource)
        {
            Logger.Log("[HealthReport] (Execute) Start collecting/sending client information...");

            // Every failure is logged and swallowed, so the scheduled task never throws. This
            // includes an invalid state and a failed service call.
            try
            {
                var agentState = GetAgentState();
                ReportAgentInformation(configuration, agentState, cancellationTokenSource);
            }
            catch (Exception ex)
            {
                Logger.LogError("[HealthReport] Failed sending client information to {0}, with exception: {1}", AgentService.ChannelManager.BaseUri, ex.Message);
            }
        }

        /// <summary>
        /// Get agent state for display
        /// </summary>
        /// <returns></returns>
        internal string GetAgentStateForDisplay()
        {
            var agentState = GetAgentState();
            return GetAgentStateForDisplay(agentState);
        }

        /// <summary>
        /// Get agent state for display
        /// </summary>
        /// <param name="agentState"></param>
        /// <returns></returns>
        internal string GetAgentStateForDisplay(AgentState agentState)
        {
            return Utility.GetAttributeValue<DisplayNameAttribute, string>(agentState);
        }

        /// <summary>
        ///  Get agent state
        /// </summary>
        /// <returns></returns>
        internal AgentState GetAgentState()
        {
            // Starts as Healthy. The diagnostics file is a "needs attention" mark: only a readable
            // timestamp in it that is under 24 hours old makes it Error. A missing file, unparseable
            // text or any exception leaves Healthy. Warning is never returned here.
            var state = AgentState.Healthy;

            try
            {
                string fileName = Path.Combine(AgentConfiguration.Instance.Product.DiagnosticsPath, "AgentServiceFC.log");

                if (File.Exists(fileName) && DateTime.TryParse(File.ReadAllText(fileName), out DateTime timestamp))
                {
                    // For example, a timestamp written 23 hours ago gives Error, and one written
                    // 25 hours ago gives Healthy.
                    if (DateTime.UtcNow.Subtract(timestamp) < TimeSpan.FromHours(24))
                    {
                        state = AgentState.Error;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[HealthReport] Failed getting agent state");
            }

            return state;
        }



        /// <summary>
        /// Reports the agent information.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="agentState"> The state of agent.</param>
        /// <param name="cancellationTokenSource">The cancellation token source.</param>
        internal void ReportAgentInformation(object configuration, AgentState agentState, CancellationTokenSource cancellationTokenSource = null)
        {
            Logger.Log("[HealthReport] Reporting agent with state {0}...", agentState);

            // Validate the state
            if (!Enum.IsDefined(typeof(AgentState), agentState))
            {
                throw new ArgumentException("invalid agentState:" + agentState.ToString());
            }

            var agentInfo = Utility.GetAgentDefaultInformation();

            agentInfo.AgentState = GetAgentStateForDisplay(agentState);
            agentInfo.AgentRulesVersion = AgentService.AgentRulesVersion.ToString();

            agentInfo.DevicesFilteredDuringLastDiscovery = CollectedDeviceProcessor.GetCountOfDevicesFiltered("Discovery");

            var metersAndAlertsService = AgentService.ChannelManager.GetChannel();
            var agentInformationResponse = metersAndAlertsService.ReportAgentInformation(AgentService.Registration.AgentGuid, agentInfo);

            // The channel returns to the pool only when the call above returns. An exception from
            // that call skips this line.
            AgentService.ChannelManager.PoolChannel(metersAndAlertsService);


            // The scheduler may pass an UpdateProcessingConfiguration, and if so the response is
            // attached to it. Otherwise a new configuration wraps the response.
            var updateConfiguration = configuration as UpdateProcessingConfiguration;
            if (updateConfiguration != null)
            {
                updateConfiguration.AgentInformationResponse = agentInformationResponse;
            }
            else
            {
                configuration = new UpdateProcessingConfiguration(agentInformationResponse, false);
            }

            // An update starts only when the state is not Warning, a response came back, and it
            // lists at least one download.
            if (agentState != AgentState.Warning && agentInformationResponse != null)
            {
                if (agentInformationResponse.Downloads is { Length: > 0 })
                {
                    AgentService.StartAgentUpdate(configuration);
                }
            }
        }
    }
}
