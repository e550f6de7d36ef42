using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Eventing;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Instrumentation;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Instrumentation;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.TaskActions;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
    {
    /// <summary>
    /// Orchestrates the subscription and management of a discovery task action's events.
    /// </summary>
    internal sealed class DiscoveryExecution : IOperationEvents, IAssetDataCollectedEvent, IDisposable
        {
        private OperationState       operationState;
        private AssetCollectedEventSubscriber discoveryEventSubscriber = null;
        private System.Threading.CancellationTokenSource cancellationTokenSource = null;
        private TaskActionExecution<AssetCollectedEventSubscriber, DeviceDiscoveryTaskAction> taskActionExecution = null;
        private readonly object syncRoot = new object();
        private bool stopRequested = false;
        /// <summary>
        /// This is static, so publishing happens at most once per process across all instances. The
        /// check-then-set is not locked, so two Starts on pool threads at the same moment can
        /// publish twice.
        /// </summary>
        private static bool _performanceCountersInitialized = false;


        /// <summary>
        /// Initializes a new instance of the <see cref="DiscoveryExecution"/> class.
        /// </summary>
        public DiscoveryExecution()
            {
            // Setting the property here raises OperationStateChanged, but no handler can be
            // attached yet during construction, so Idle is set with no listener notified.
            this.State = OperationState.Idle;
            }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public OperationState State
            {
            get => operationState;
            // Every assignment raises OperationStateChanged, even when the value does not change,
            // and it runs on the thread that set the state, which is often the task thread.
            set
                {
                operationState = value;
                this.OperationStateChanged.TryInvoke(this, new OperationStateChangeEventArgs(operationState));
                }
            }


        private static void InitializePerformanceCounters()
            {
            if (!_performanceCountersInitialized)
                {
                Logger.Log("[DiscoveryExecution] (InitializePerformanceCounters) Initializing performance counters.");

                PingPerformance.Instance.Publish();
                SnmpPerformance.Instance.Publish();
                DeviceReportingPerformanceCounter.Instance.Publish();
                WcfPerformanceCounter.Instance.Publish();
                _performanceCountersInitialized = true;
                }
            }


        /// <summary>
        /// Start a discovery task action for the provided discovery configuration.
        /// </summary>
        /// <param name="discoveryConfiguration">The discovery configuration.</param>
        public void Start(DiscoveryConfiguration discoveryConfiguration)
            {
            State = OperationState.Starting;
            lock (this.syncRoot)
                {
                this.stopRequested = false;
                }

            // Start returns right after setting Starting; creating the subscriber and running the
            // task action happen on a thread-pool thread, so Running, Failed and the other states
            // arrive later from that thread.
            Task.Run(() => 
                {
                InitializePerformanceCounters();

                // GetDiscoverySubscriber replaces taskActionExecution and cancellationTokenSource,
                // so the IfNotNull below sees the new execution and Execute gets the new token
                // source. Reordering these lines would run a stale or null execution.
                lock (this.syncRoot)
                    {
                    discoveryEventSubscriber = GetDiscoverySubscriber(discoveryConfiguration);
                    if (this.stopRequested)
                        {
                        this.cancellationTokenSource.Cancel();
                        }
                    }

                this.taskActionExecution.IfNotNull(taskAction => 
                    {
                    taskAction.Execute(discoveryConfiguration, cancellationTokenSource);
                    });
                });
            }


        /// <summary>
        /// Cancel a discovery task action.
        /// </summary>
        public void Stop()
            {
            // Stopping is published even when no run has been started. Cancel is requested if a
            // token source exists, and a run whose token source is not made yet is cancelled once
            // it is; the Cancelled state comes later through the subscriber's cancelled event.
            State = OperationState.Stopping;

            lock (this.syncRoot)
                {
                this.stopRequested = true;
                this.cancellationTokenSource.IfNotNull(_ =>
                    {
                    this.cancellationTokenSource.Cancel();
                    });
                }
            }


        #region IOperationEvents
        /// <summary>
        /// Occurs when [operation started].
        /// </summary>
        public event EventHandler<OperationStartedEventArgs> OperationStarted;
        /// <summary>
        /// Occurs when [operation error].
        /// </summary>
        public event EventHandler<OperationErrorEventArgs> OperationError;
        /// <summary>
        /// Occurs when [operation completed].
        /// </summary>
        public event EventHandler<OperationCompletedEventArgs> OperationCompleted;
        /// <summary>
        /// Occurs when [operation progress].
        /// </summary>
        public event EventHandler<OperationProgressEventArgs> OperationProgress;
        /// <summary>
        /// Occurs when [operation cancelled].
        /// </summary>
        public event EventHandler<OperationCancelledEventArgs> OperationCancelled;
        /// <summary>
        /// Occurs when [operation state changed].
        /// </summary>
        public event EventHandler<OperationStateChangeEventArgs> OperationStateChanged;

        /// <summary>
        /// Each handler sets State before forwarding, so listeners of the operation event already
        /// see the new state, and they get the state-changed event before this one.
        /// </summary>
        private void OperationStartedHandler(object sender, OperationStartedEventArgs e)
            {
            State = OperationState.Running;
            this.OperationStarted.TryInvoke(sender, e);
            }

        private void OperationErrorHandler(object sender, OperationErrorEventArgs e)
            {
            State = OperationState.Failed;
            this.OperationError.TryInvoke(sender, e);
            }

        private void OperationCompletedHandler(object sender, OperationCompletedEventArgs e)
            {
            State = OperationState.Completed;
            this.OperationCompleted.TryInvoke(sender, e);
            }

        private void OperationCancelledHandler(object sender, OperationCancelledEventArgs e)
            {
            State = OperationState.Cancelled;
            this.OperationCancelled.TryInvoke(sender, e);
            }

        /// <summary>
        /// This runs only on completion, cancellation or error. After it runs, taskActionExecution
        /// is null, so Dispose has nothing of the finished run to release, while
        /// cancellationTokenSource stays set until the next Start or Dispose.
        /// </summary>
        private void OperationFinished(object sender, EventArgs e)
            {
            this.discoveryEventSubscriber.IfNotNull(eventSubscriber =>
                {
                this.EventUnsubscribe(eventSubscriber);
                });
            this.discoveryEventSubscriber = null;
            this.taskActionExecution.IfNotNull(tae =>
                {
                tae.Dispose();
                });
            this.taskActionExecution = null;
            }

        /// <summary>
        /// Progress is only forwarded and does not change State.
        /// </summary>
        private void OperationProgressHandler(object sender, OperationProgressEventArgs e)
            {
            this.OperationProgress.TryInvoke(sender, e);
            }
        #endregion


        #region IAssetDataCollectedEvent
        /// <summary>
        /// Occurs when [asset data collected].
        /// </summary>
        public event EventHandler<AssetDataCollectedEventArgs> AssetDataCollected;


        private void AssetDataCollectedHandler(object sender, AssetDataCollectedEventArgs e)
            {
            this.AssetDataCollected.TryInvoke(sender, e);
            }
        #endregion


        private void EventSubscribe(AssetCollectedEventSubscriber eventSubscriber)
            {
            eventSubscriber.As<IOperationEvents>()
                .IfNotNull(obj =>
                    {
                    obj.OperationStarted += this.OperationStartedHandler;
                    obj.OperationError += this.OperationErrorHandler;
                    obj.OperationCompleted += this.OperationCompletedHandler;
                    obj.OperationProgress += this.OperationProgressHandler;
                    obj.OperationCancelled += this.OperationCancelledHandler;
                    });

            eventSubscriber.As<IAssetDataCollectedEvent>()
                .IfNotNull(obj =>
                    {
                    obj.AssetDataCollected += this.AssetDataCollectedHandler;
                    });

            // OperationFinished is attached on top of the forwarding handlers so that completion,
            // cancellation and error each detach the subscriber and clear taskActionExecution. The
            // forwarding handlers are attached first, so for these events the listeners are
            // notified before the cleanup runs.
            eventSubscriber.OperationCompleted += this.OperationFinished;
            eventSubscriber.OperationCancelled += this.OperationFinished;
            eventSubscriber.OperationError += this.OperationFinished;
            }

        /// <summary>
        /// This must mirror EventSubscribe one for one; any handler left attached keeps this
        /// instance reachable from the subscriber and keeps forwarding events.
        /// </summary>
        private void EventUnsubscribe(AssetCollectedEventSubscriber eventSubscriber)
            {
            eventSubscriber.As<IOperationEvents>()
                .IfNotNull(obj =>
                    {
                    obj.OperationStarted -= this.OperationStartedHandler;
                    obj.OperationError -= this.OperationErrorHandler;
                    obj.OperationCompleted -= this.OperationCompletedHandler;
                    obj.OperationProgress -= this.OperationProgressHandler;
                    obj.OperationCancelled -= this.OperationCancelledHandler;
                    });

            eventSubscriber.As<IAssetDataCollectedEvent>()
                .IfNotNull(obj =>
                    {
                    obj.AssetDataCollected -= this.AssetDataCollectedHandler;
                    });

            eventSubscriber.OperationCompleted -= this.OperationFinished;
            eventSubscriber.OperationCancelled -= this.OperationFinished;
            eventSubscriber.OperationError -= this.OperationFinished;
            }


        /// <summary>
        /// Create and get a discovery subscriber for the provided discovery configuration.
        /// </summary>
        /// <param name="c">The discovery configuration.</param>
        /// <returns>A discovery subscriber.</returns>
        private AssetCollectedEventSubscriber GetDiscoverySubscriber(DiscoveryConfiguration c)
            {
            // The previous run's subscriber is detached and its token source cancelled, then its
            // execution and token source are disposed before new ones are made, so a repeated
            // Start does not leak them. Whatever still holds the old token source then holds a
            // disposed object.
            this.discoveryEventSubscriber.IfNotNull(eventSubscriber =>
                {
                this.EventUnsubscribe(eventSubscriber);
                });
            this.discoveryEventSubscriber = null;
            this.taskActionExecution.IfNotNull(tae =>
                {
                tae.Dispose();
                });
            this.cancellationTokenSource.IfNotNull(cts =>
                {
                cts.Cancel();
                cts.Dispose();
                });

            this.taskActionExecution = new TaskActionExecution<AssetCollectedEventSubscriber, DeviceDiscoveryTaskAction>("Discovery");
            this.cancellationTokenSource = new System.Threading.CancellationTokenSource();

            // Handlers are wired before Execute is called in Start, so the started event and early
            // progress events are not lost.
            this.taskActionExecution.Subscriber.IfNotNull(this.EventSubscribe);

            return this.taskActionExecution.Subscriber;
            }


        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
            {
            // Only the current run's objects are released; the subscriber's handlers stay attached
            // if a run is still active.
            this.taskActionExecution.IfNotNull(tae =>
                {
                tae.Dispose();
                });
            this.cancellationTokenSource.IfNotNull(cts =>
                {
                cts.Dispose();
                });
            }
        }
    }
