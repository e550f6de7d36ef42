/*
 * Runs one on-demand device discovery and reports its progress. Run attaches a handler to the
 * discovery action, executes it with a token linked to the agent's, and detaches afterwards, while
 * a five-minute heartbeat timer keeps reporting InProgress. The handler maps discovery events to
 * status reports and forwards every event, tagged with the operation id, to the event bus. Status
 * reports from the handler and the timer are chained one after another on a shared task under a
 * lock.
 */
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.Eventing;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.TaskActions;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ElteLix.ManagedPrintServices.Client.Agent.CloudConnector
{
    internal class OnDemandDiscovery
    {
        public OnDemandDiscovery(Guid operationGuid,
            DiscoveryConfiguration discoveryConfiguration,
            IAgentService agentService,
            Action<IEvent> forwardToEventBus)
        {
            OperationGuid = operationGuid;
            DiscoveryConfiguration = discoveryConfiguration ?? throw new ArgumentNullException(nameof(discoveryConfiguration));
            AgentService = agentService ?? throw new ArgumentNullException(nameof(agentService));
            ForwardToEventBus = forwardToEventBus ?? throw new ArgumentNullException(nameof(forwardToEventBus));
        }

        private Guid OperationGuid { get; }
        private DiscoveryConfiguration DiscoveryConfiguration { get; }
        private IAgentService AgentService { get; }
        private Action<IEvent> ForwardToEventBus { get; }
        /// <summary>
        /// Tail of the report chain; it starts completed so the first report runs at once.
        /// </summary>
        private Task lastReport = Task.CompletedTask;
        /// <summary>
        /// Guards lastReport, since timer callbacks and discovery events can call ReportProgress on
        /// different threads.
        /// </summary>
        private readonly object reportOrder = new object();

        /// <summary>
        /// When set, it replaces the real discovery action and makes status reports synchronous and
        /// lets their errors through.
        /// </summary>
        internal IDeviceTaskAction UnitTestDiscoveryOverride { get; set; }

        public void Run(CancellationToken cancellationToken)
        {
            // The timer is disposed when Run leaves, even on an exception, which stops further
            // heartbeats.
            using (StartHeartBeatTimer())
            using (var cancellationSource =
                   CancellationTokenSource.CreateLinkedTokenSource(new CancellationToken[] { cancellationToken }))
            {
                IDeviceTaskAction deviceDiscoveryTask = UnitTestDiscoveryOverride ?? new DeviceDiscoveryTaskAction(nameof(OnDemandDiscovery));
                
                Logger.Log($"[OnDemandDiscovery] Starting discovery. OperationGuid={OperationGuid}");

                // The handler is attached only around Execute; if Execute throws, the detach and
                // the completion log are skipped, though both usings still dispose.
                deviceDiscoveryTask.PublishEvent += OnDiscoveryActionEvent;
                
                // The action receives the linked source, so a cancel through it stays within this
                // run, while stopping the agent still cancels the run.
                deviceDiscoveryTask.Execute(DiscoveryConfiguration, cancellationSource);
                
                deviceDiscoveryTask.PublishEvent -= OnDiscoveryActionEvent;
                
                Logger.Log($"[OnDemandDiscovery] Completed. OperationGuid={OperationGuid}");
            }
        }

        private IDisposable StartHeartBeatTimer()
        {
            var heartbeatInterval = TimeSpan.FromMinutes(5);
            // The first tick comes five minutes after start, then every five minutes; ticks carry
            // no progress message.
            return new Timer(_ => ReportProgress("InProgress"), null, heartbeatInterval, heartbeatInterval);
        }

        private void OnDiscoveryActionEvent(object sender, PublishEventArgs e)
        {
            // Events of other types match no case and get no report, but are still forwarded to
            // the event bus after the switch.
            switch (e.EventArgs)
            {
                case OperationStartedEventArgs _:
                    ReportProgress("InProgress", "Scanning for Print Devices");
                    break;
                case OperationProgressEventArgs eventArgs:
                    Logger.Log($"[OnDemandDiscovery] Discovery in-progress: {eventArgs.Current}/{eventArgs.Total}");
                    break;
                case AssetDataCollectedEventArgs dataCollectedEventArgs:
                {
                    var ipAddress = (dataCollectedEventArgs.Asset as IAssetAddressing)?.IPAddress;
                    Logger.Log($"[OnDemandDiscovery] Device discovered {ipAddress}");
                    ReportProgress("InProgress", $"Found Device: {ipAddress}");
                    break;
                }
                case OperationCompletedEventArgs discoveryCompletedEvent:
                {
                    // DiscoveredAssets is null when the event is not the asset-discovery subtype,
                    // which leaves the count blank in both messages.
                    var discoveredAssets = (discoveryCompletedEvent as AssetDiscoveryOperationCompletedEventArgs)?.DiscoveredAssets;
                    Logger.Log($"[OnDemandDiscovery] Discovery completed. Discovered devices:{discoveredAssets}");
                    ReportProgress("InProgress", $"Discovered {discoveredAssets} device(s)");
                    // Two reports are queued: an InProgress with the count, then Completed.
                    ReportProgress("Completed", "Discovery complete");
                    break;
                }
                case OperationErrorEventArgs operationErrorEvent:
                    Logger.Log($"[OnDemandDiscovery] Device scan failed - {operationErrorEvent.Exception?.Message}");
                    // A failure reports status Error; the exception message only goes to the log.
                    ReportProgress("Error", "Completed with errors.");
                    break;
            }
            
            // Forwards all messages to the NCW websocket
            ForwardToEventBus(new Event
            {
                EventUri = new Uri($"{e.EventUri}/{OperationGuid}"),
                EventArgs = e.EventArgs,
            });
        }

        private void ReportProgress(string status, string progressMessage = null)
        {
            Logger.LogVerbose($"[OnDemandDiscovery] Report operationId={OperationGuid} status={status}");
            
            // Built before the branch so both paths send the same snapshot; the operation type is
            // always device-scan.
            var operationStatus = new OperationStatusUpdate
            {
                OperationGuid = OperationGuid,
                OperationType = "device-scan",
                Status = status,
                ProgressMessage = progressMessage
            };

            //Forward to NCW
            if (UnitTestDiscoveryOverride != null)
            {
                // Synchronous and throwing, so the report is made before ReportProgress returns.
                AgentService.ReportOperationStatus(operationStatus, false);
            }
            else
            {
                // Fire-and-forget, so event handlers and timer callbacks never wait on the
                // network; each report runs after the one before, so they arrive in order.
                lock (reportOrder) lastReport = lastReport.ContinueWith(_ => AgentService.ReportOperationStatus(operationStatus, noThrow: true));
            }
        }
    }
}   
