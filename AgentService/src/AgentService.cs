/*
 * Runs the agent as a Windows service. OnStart hands InitializeService to a thread-pool worker,
 * which then does the startup steps in order. It publishes performance counters and opens a local
 * named-pipe status endpoint. It waits for a registration and loads the customer private key into
 * the RSA provider. It then builds the channel manager to the server, registers task-action
 * handlers and device processors, and starts the cloud connector. It runs one health report and
 * one configuration poll, adds the external schedule, sets IsInitialized and signals a
 * machine-wide event. Most public entry points check IsInitialized. OnStop signals the stopping
 * event, clears the flag, removes the external schedule and stops the connector, and Dispose
 * releases what remains.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceProcess;
    using System.Threading;
    using AssetManagement.Library;
    using AssetManagement.Library.Eventing;
    using AssetManagement.Library.ExtensionMethods;
    using AssetManagement.Library.TaskFramework;
    using AssetManagement.Library.Instrumentation;
    using AssetManagement.Asset;
    using CloudConnector;
    using Common;
    using Common.AgentConfiguration;
    using Common.DeviceProcessing;
    using Common.Instrumentation;
    using Common.Integration;
    using Common.Logging;
    using Common.TaskActions;
    using Common.Utilities;
    using Contracts;
    using Contracts.TaskActions.Configuration;
    using static AssetManagement.Library.ExtensionMethods.ObjectExtensions;
    using Task = AssetManagement.Library.TaskFramework.Task;

    /// <summary>
    /// Besides being the service, the instance is passed as the host object to
    /// ConfigurationPolling, HealthReport, DeviceWalk, the device processors and other
    /// collaborators, which call back into its public members.
    /// </summary>
    public class AgentService : ServiceBase, IAgentService, IAgentStatusHostApplication
    {
        private readonly ConfigurationPolling configurationPolling;
        private readonly HealthReport healthReport;
        private readonly UpdatesProcessing updatesProcessing;
        /// <summary>
        /// Named machine-wide event created in the constructor and set as the last step of a
        /// successful InitializeService, so other processes can wait for the agent to be ready;
        /// OnStop does not reset it.
        /// </summary>
        private readonly EventWaitHandle serviceInitializedEvent;
        private readonly AssetDataCollectorProfileFactory assetDataCollectorProfileFactory = AssetDataCollectorProfileFactory.Factory;
        private readonly AgentRegistration registration = new AgentRegistration();
        /// <summary>
        /// Stays null until CreateChannelManager runs; the ChannelManager property throws
        /// InvalidOperationException while it is null.
        /// </summary>
        private ChannelManager<IMetersAndAlertsService> channelManager;

        /// <summary>
        /// Each publisher is published once, as the first step of InitializeService.
        /// </summary>
        internal IPerformanceCounterPublisher[] KnownPerformanceCounterPublishers =
        {
            SnmpPerformance.Instance,
            PingPerformance.Instance,
            DeviceReportingPerformanceCounter.Instance,
            WcfPerformanceCounter.Instance,
        };

        /// <summary>
        /// History is enabled so GetTaskExecutionHistories has data to return.
        /// </summary>
        private readonly TaskSchedules taskSchedules = new TaskSchedules { EnableTaskExecutionHistory = true };
        /// <summary>
        /// Receives tasks through UpdateExternalTasks, but only joins taskSchedules at the end of
        /// InitializeService, and OnStop takes it out again.
        /// </summary>
        private readonly TaskSchedule externalSchedule;

        /// <summary>
        /// Keyed by task-action name; UpdateBatchPostingSettings indexes it with "Discovery",
        /// "Status", "Supplies" and "Usage", so those keys must be present once
        /// RegisterExternalTasks has run.
        /// </summary>
        private readonly Dictionary<string, CollectedDeviceProcessor> deviceProcessors = new Dictionary<string, CollectedDeviceProcessor>();
        private readonly OfflineDeviceProcessor offlineDeviceProcessor = new OfflineDeviceProcessor();
        /// <summary>
        /// Manual-reset event set by OnStop; it sits at index 0 of the wait array in
        /// LoadRegistrationInformation, so a stop ends the registration retry loop.
        /// </summary>
        private readonly ManualResetEvent serviceStoppingEvent = new ManualResetEvent(false);
        /// <summary>
        /// Takes the customer private key during initialization and is handed to the cloud
        /// connector.
        /// </summary>
        private readonly RSACryptoServiceProvider rsaCryptoProvider = new RSACryptoServiceProvider();

        private StatusTransitionFilter deviceStatusFilter;
        private ServiceHost agentStatusServiceHost;
        private AgentStatusService agentStatusService;
        private ICloudConnector cloudConnector;

        /// <summary>
        /// Kept as an int so Interlocked.Exchange can write it; volatile so the getter sees the
        /// latest value from other threads.
        /// </summary>
        private volatile int initialized = 0;

        public AgentService()
        {
            this.ServiceName = BrandingHelper.AgentServiceName;
            this.CanPauseAndContinue = false;

            // The fixed name lets other processes open the same event.
            this.serviceInitializedEvent = Utility.CreateSecuredEvent("Global\\8B1CC0B3-8C37-4D6F-AE16-755EA7CE1956-ServiceInitializedEvent");

            // Each collaborator receives this instance so it can reach registration, configuration
            // and the channel manager.
            this.configurationPolling = new ConfigurationPolling(this);
            this.updatesProcessing = new UpdatesProcessing(this);
            this.healthReport = new HealthReport(this);

            // Starts empty and only fills once UpdateExternalTasks is called.
            this.externalSchedule = new TaskSchedule
            {
                Name = "External Tasks",
                Identifier = "External Tasks",
                LastModifiedTimeUtc = DateTime.UtcNow
            };
        }

        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", Justification = "disposed in Dispose(bool disposing) method")]
        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first, then the resources owned here.
            base.Dispose(disposing);

            // Null entries in the dictionary are skipped.
            this.deviceProcessors.Values.ForEach(processor => processor.IfNotNull(subscriber => subscriber.Dispose()));

            if (this.deviceStatusFilter != null)
            {
                this.deviceStatusFilter?.Dispose();
                this.deviceStatusFilter = null;
            }

            this.serviceStoppingEvent.Dispose();
            this.serviceInitializedEvent.Dispose();

            if (this.agentStatusService != null)
            {
                this.agentStatusService?.Dispose();
                this.agentStatusService = null;
            }

            if (this.agentStatusServiceHost != null)
            {
                // Abort tears the host down at once instead of waiting for pending pipe calls;
                // Close then follows on the aborted host.
                this.agentStatusServiceHost?.Abort();
                this.agentStatusServiceHost?.Close();
                this.agentStatusServiceHost = null;
            }

            this.channelManager?.Dispose();
            this.channelManager = null;
            this.rsaCryptoProvider.Dispose();
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.
        /// </summary>
        /// <param name="args">Data passed by the start command.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", Justification = "debugging oriented")]
        protected override void OnStart(string[] args)
        {
            Logger.Log("Service starting...");

            // Initialization runs on a worker so that OnStart returns to the Service Control
            // Manager at once, even though the registration wait can last until the service stops.
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    this.InitializeService(state);
                }
                catch (Exception ex)
                {
                    // A failure is written both to the agent log and to the Windows event log, and
                    // Stop is called so the service does not keep running half-initialized.
                    var message =
                        $"{this.ServiceName} initialization failed with error:\r\n{ex.Message}";
                    Logger.LogError(ex, message);
                    EventLog.WriteEntry(
                        message,
                        EventLogEntryType.Error);
                    this.Stop();
                }
            });

            // This is logged as soon as the work is queued, before initialization has finished.
            Logger.Log("Service started.");
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Stop command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service stops normally.
        /// </summary>
        protected override void OnStop()
        {
            Logger.Log("Service stopping...");

            // Set first so that a worker still waiting in LoadRegistrationInformation wakes up and
            // returns.
            this.serviceStoppingEvent.Set();
            // Cleared so that RefreshConfiguration, UploadDiscoveryConfiguration and
            // GetSnmpV3Configurations stop acting.
            this.IsInitialized = false;

            // The status service may still be null if initialization has not reached
            // InitializeStatusService.
            this.agentStatusService.IfNotNull(statusService => statusService.IsStopped = true);
            this.externalSchedule.IfNotNull(this.taskSchedules.Remove);
            // The connector is null when initialization never started it or found no endpoint for
            // it.
            this.cloudConnector?.Stop();

            Logger.Log("Service stopped.");
        }

        public string AgentName => this.Registration.CustomerName;

        public Dictionary<string, IEnumerable<TaskExecutionHistory>> GetTaskExecutionHistories()
        {
            return this.taskSchedules.GetTaskExecutionHistory();
        }

        /// <summary>
        /// Does nothing before initialization; otherwise it runs the registered
        /// ConfigurationPolling handler on the caller's thread.
        /// </summary>
        public void RefreshConfiguration()
        {
            if (this.IsInitialized)
            {
                Logger.Log("[AgentService] (RefreshConfiguration) Refresh tasks setting started");
                TaskActionExecutionFactory.Handler("ConfigurationPolling")
                    .Execute(null, null);
            }
        }

        public void UploadDiscoveryConfiguration(DiscoveryConfiguration configuration,
            IEnumerable<SnmpV3Configuration> v3Configurations)
        {
            if (this.IsInitialized)
            {
                Logger.Log("[AgentService] (UploadDiscoveryConfiguration) Uploading Discovery configuration to server.");

                // SingleOrDefault expects at most one task named "ExternalDiscovery" and throws if
                // there are more; this happens outside the try block below.
                var externalDiscoveryTask = this.externalSchedule.SingleOrDefault(t => t.Name == "ExternalDiscovery");
                var externalDiscoveryAction = externalDiscoveryTask?.FirstOrDefault()?.Configuration;

                // When the scheduled discovery task already carries a ResultPosting setting, that
                // setting replaces the caller's value before upload, so the posting settings
                // already in the external schedule are kept.
                if (externalDiscoveryAction is DiscoveryConfiguration externalDiscoveryConfiguration)
                {
                    var resultPosting = externalDiscoveryConfiguration.Settings?.ResultPosting;
                    if (resultPosting != null)
                    {
                        configuration.Settings.ResultPosting = resultPosting;
                    }
                }

                // Customer and configuration GUIDs come from the currently loaded SNMP v3 state
                // and fall back to Guid.Empty when nothing is loaded; a null list becomes an empty
                // array.
                var snmpConfigurations = new SnmpV3Configurations
                {
                    CustomerGuid = SnmpV3ConfigurationsManager.Instance.Current?.CustomerGuid ?? Guid.Empty,
                    SnmpConfigurationGuid = SnmpV3ConfigurationsManager.Instance.Current?.SnmpConfigurationGuid ?? Guid.Empty,
                    Configurations = (v3Configurations ?? Array.Empty<SnmpV3Configuration>()).ToArray()
                };

                try
                {
                    // Passwords are RSA-encrypted before the object is sent.
                    SnmpV3ConfigurationsManager.Instance.RsaEncryptPasswords(snmpConfigurations);

                    var meterAndAlertsService = this.ChannelManager.GetChannel();
                    // The scope makes the borrowed channel the current operation context for the
                    // calls inside it.
                    using (var scope = new OperationContextScope((IContextChannel)meterAndAlertsService))
                    {
                        meterAndAlertsService.UpdateDiscoveryConfiguration(this.Registration.AgentGuid,
                            configuration);

                        // SNMP v3 configurations are posted only when customer keys are present;
                        // the discovery configuration is sent either way.
                        if (SnmpV3ConfigurationsManager.Instance.HasCustomerKeys)
                        {
                            meterAndAlertsService.PostSnmpConfigurations(this.Registration.AgentGuid,
                                snmpConfigurations);
                        }
                    }

                    // The channel goes back to the pool only after both calls succeed; when an
                    // exception is thrown it is not pooled.
                    this.ChannelManager.PoolChannel(meterAndAlertsService);

                    // refresh the local configuration.
                    this.RefreshConfiguration();
                }
                catch (Exception e)
                {
                    Logger.LogError("[AgentService] (UploadDiscoveryConfiguration) Failed update configuration. {0}", e.Message);
                    // Any failure is rethrown as a FaultException that carries only the message,
                    // so the WCF client receives a fault instead of the original exception type.
                    throw new FaultException(e.Message);
                }
            }
        }

        public IEnumerable<SnmpV3Configuration> GetSnmpV3Configurations()
        {
            Logger.Log("[AgentService] (GetSnmpV3Configurations)");
            // Returns null before initialization, which is different from the empty array returned
            // once initialized with nothing loaded.
            if (!this.IsInitialized)
            {
                return null;
            }

            return SnmpV3ConfigurationsManager.Instance.Current?.Configurations ?? Array.Empty<SnmpV3Configuration>();
        }

        public Version AgentRulesVersion => this.assetDataCollectorProfileFactory.LoadedProfilesVersion;

        /// <summary>
        /// Makes the protected OnStart callable from elsewhere in the assembly.
        /// </summary>
        internal void Start(params string[] args)
        {
            this.OnStart(args);
        }

        /// <summary>
        /// Works without full initialization. It makes one registration load attempt, with no
        /// waiting, builds a fresh channel manager and reports the state through the health report.
        /// It returns false if registration cannot be loaded or if any step throws.
        /// </summary>
        internal bool ReportAgentState(AgentState state)
        {
            try
            {
                if (this.registration.TryLoadRegistration())
                {
                    this.CreateChannelManager();
                    
                    this.healthReport.ReportAgentInformation(
                        new UpdatesProcessing.UpdateProcessingConfiguration(null, true),
                        state);

                    Logger.Log(
                        "[AgentService] (ReportAgentState) Successfully report Agent state as '{0}'.",
                        state);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[AgentService] (ReportAgentState) Failed to report Agent state as '{0}'.", state);
            }

            return false;
        }

        private bool LoadRegistrationInformation()
        {
            var loaded = false;

            using (var registeredEvent = Utility.CreateSecuredEvent("Global\\8B1CC0B3-8C37-4D6F-AE16-755EA7CE1956-RegisteredEvent"))
            {
                // WaitAny returns the lowest signalled index, so the stopping event at index 0
                // wins when both are set. The loop keeps going on index 1 (a registration signal)
                // or on WaitTimeout, and ends only on 0.
                WaitHandle[] events = { this.serviceStoppingEvent, registeredEvent };

                do
                {
                    if (this.registration.TryLoadRegistration())
                    {
                        // Missing customer keys are logged but the registration still counts as
                        // loaded.
                        if (!this.registration.AcquireCustomerKeysWhenMissing())
                        {
                            Logger.LogError(
                                "[AgentService.LoadRegistrationInformation] CustomerKeys are not loaded. Will try again on next service startup.");
                        }

                        loaded = true;
                        break;
                    }

                    // Resetting lets the next wait end only on a new registration signal, a stop,
                    // or the 60000 ms timeout. With no registration and no signals, a load is
                    // retried about every minute until the service stops.
                    registeredEvent.Reset();
                    Logger.Log("[AgentService.LoadRegistrationInformation] Cannot load Agent registration. Trying again later...");
                }
                while (WaitHandle.WaitAny(events, 60000) != 0);    // wait for up to 1 minute
            }

            // This is reached only when the stopping event ended the loop.
            if (!loaded)
            {
                return false;
            }

            Logger.Log("[AgentService.LoadRegistrationInformation] Agent registration successfully loaded." );
            return true;
        }

        private void InitializeService(object state)
        {
            Logger.Log("[AgentService] (InitializeService) Initializing ...");

            this.KnownPerformanceCounterPublishers.ForEach(publisher => publisher.Publish());
            // The status endpoint opens before the registration wait, so local clients can query
            // the agent while it is still unregistered.
            this.InitializeStatusService();

            if (!this.LoadRegistrationInformation())
            {
                // Returns quietly on stop; IsInitialized stays false and the initialized event is
                // not set.
                return;
            }

            // Without a customer private key the provider keeps the random key it creates for
            // itself.
            var customerPrivateKey = this.registration.CustomerKeys?.PrivateKey;
            if (customerPrivateKey != null)
            {
                this.rsaCryptoProvider.FromXmlString(customerPrivateKey);
            }

            // Must follow the registration load, because the channel manager takes the
            // registration username and password.
            this.CreateChannelManager();

            // Handlers must be registered before the Handler("HealthReport") and
            // Handler("ConfigurationPolling") lookups below.
            this.RegisterExternalTasks();

            this.StartCloudConnector();

            // One health report and one configuration poll run synchronously before the external
            // schedule is added.
            TaskActionExecutionFactory
                .Handler("HealthReport")
                .Execute(new UpdatesProcessing.UpdateProcessingConfiguration(null, true), null);

            TaskActionExecutionFactory.Handler("ConfigurationPolling").Execute(null, null);

            Logger.Log("[AgentService] (InitializeService) Starting task schedulers ...");

            // Order matters: the schedule is added, then the flag is set, then the event is
            // signalled, so anyone woken by the event sees IsInitialized as true.
            this.taskSchedules.Add(this.externalSchedule);
            this.IsInitialized = true;
            this.serviceInitializedEvent.Set();

            // The MfpClient sync runs on its own worker, and its errors are logged there without
            // affecting initialization.
            ThreadPool.QueueUserWorkItem(this.SyncToMfpClientNothrowIfInstalled);

            Logger.Log("[AgentService] (InitializeService) Agent Service successfully initialized.");
        }

        private void StartCloudConnector()
        {
            // CancellationToken.None means this code never cancels the client.
            var cancellationToken = CancellationToken.None;
            var clientSiteServiceClient = new ClientSiteService(
                this,
                () => SnmpV3ConfigurationsManager.Instance.Current,
                cancellationToken);

            // Uses the endpoint of the first public API named "CloudConnector"; when there is
            // none, no connector is created and cloudConnector stays null.
            var api = this.registration.GetPublicApis(true)?.FirstOrDefault(publicApi => publicApi.Name == "CloudConnector")?.Endpoint;
            if (api == null)
            {
                Logger.LogError("[AgentService] (StartCloudConnector) 'CloudConnector' endpoint not found. Skip cloud connector.");
                return;
            }

            this.cloudConnector = Factory.CreateCloudConnector(this.registration.CustomerId, this.rsaCryptoProvider, 
                this.registration.AgentGuid,api, clientSiteServiceClient);

            this.cloudConnector.Start();
        }

        private void InitializeStatusService()
        {
            this.agentStatusService = new AgentStatusService(this);
            // The service is reached over a local named pipe with security mode None, and incoming
            // messages are capped at 1024 * 1024 = 1,048,576 bytes.
            var baseAddress = new Uri("net.pipe://localhost/ElteLix/Agent/Service/AgentStatus");

            this.agentStatusServiceHost = new ServiceHost(this.agentStatusService, baseAddress);

            this.agentStatusServiceHost.AddServiceEndpoint(
                typeof(IAgentStatusService),
                new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { MaxReceivedMessageSize = 1024 * 1024 }, 
                baseAddress);

            this.agentStatusServiceHost.Open();
        }

        private void CreateChannelManager()
        {
            Logger.Log("[AgentService] (CreateChannelManager) Creating Communication Channel Manager ...");

            var proxy = AgentConfiguration.Instance.Communication.Proxy;
            // Any proxy type other than None turns on proxy use in the channel manager.
            var useProxy = proxy.ProxyType != ProxyType.None;
            this.channelManager = new ChannelManager<IMetersAndAlertsService>(
                AgentConfiguration.Instance.Communication.ServerAgentsUrl,
                AgentConfiguration.Instance.Communication.EnforceCertificateValidation,
                this.registration.Username, this.registration.Password, useProxy);
            
            // A custom web proxy is configured after the channel manager has been created.
            if (proxy.ProxyType == ProxyType.CustomWebProxy)
            {
                AgentConfiguration.Instance.Communication.Proxy.ConfigureCustomWebProxy();
            }
        }

        private void RegisterExternalTasks()
        {
            Logger.Log("[AgentService] (RegisterExternalTasks) Registering external Task Action handlers ...");

            // OfflinePosting, ConfigurationPolling, HealthReport, DeviceWalk, LogTransfer,
            // DiagnosticsControl and Uninstall handlers return one shared instance. Discovery,
            // Status, Supplies and Usage return a new action on every resolution.
            var offlinePosting = new OfflinePosting(this.offlineDeviceProcessor);
            TaskActionExecutionFactory.Register("OfflinePosting", () => offlinePosting);

            TaskActionExecutionFactory.Register("ConfigurationPolling", () => this.configurationPolling);
            TaskActionExecutionFactory.Register("HealthReport", () => this.healthReport);

            TaskActionExecutionFactory.Register("Discovery", () => new DeviceDiscoveryTaskAction());
            TaskActionExecutionFactory.Register("Status", () => new DeviceCollectionTaskAction<StatusConfiguration>("Status"));
            TaskActionExecutionFactory.Register("Supplies", () => new DeviceCollectionTaskAction<SuppliesConfiguration>("Supplies"));
            TaskActionExecutionFactory.Register("Usage", () => new DeviceCollectionTaskAction<UsageConfiguration>("Usage"));

            var deviceWalk = new DeviceWalk(this);
            TaskActionExecutionFactory.Register("RemoteDeviceWalk", () => deviceWalk);

            var logTransfer = new LogTransfer(this);
            TaskActionExecutionFactory.Register("RemoteLogTransfer", () => logTransfer);

            var diagnosticsControl = new DiagnosticsControl(this);
            TaskActionExecutionFactory.Register("RemoteDiagnosticsControl", () => diagnosticsControl);

            var uninstall = Uninstall.Instance;
            TaskActionExecutionFactory.Register("RemoteUninstall", () => uninstall);

            // One filter, built from the cleanup and expiry intervals in configuration, is shared
            // only by the Status processor.
            this.deviceStatusFilter = new StatusTransitionFilter(AgentConfiguration.Instance.AgentService.DeviceStatusCacheCleanUpInterval, AgentConfiguration.Instance.AgentService.DeviceStatusCacheExpireInterval);

            // Device Status Collection process batch poster
            this.deviceProcessors.Add("Discovery", new CollectedDeviceProcessor("Discovery", this, new IDeviceProcessFilter[] { new DeviceAcceptanceFilter() }));
            // Status results go through the status transition filter as well as the acceptance
            // filter that every processor uses.
            this.deviceProcessors.Add("Status", new CollectedDeviceProcessor("Status", this, new IDeviceProcessFilter[] { new DeviceAcceptanceFilter(), this.deviceStatusFilter }));
            this.deviceProcessors.Add("Supplies", new CollectedDeviceProcessor("Supplies", this, new IDeviceProcessFilter[] { new DeviceAcceptanceFilter() }));
            this.deviceProcessors.Add("Usage", new CollectedDeviceProcessor("Usage", this, new IDeviceProcessFilter[] { new DeviceAcceptanceFilter() }));
            this.deviceProcessors.Add("OnDemandDiscovery", new CollectedDeviceProcessor("OnDemandDiscovery", this, new IDeviceProcessFilter[] { new DeviceAcceptanceFilter() }));
            // Dictionary.Add throws on duplicate keys, so this method can only run once per
            // service instance. Each processor is added to the event manager, and its batch poster
            // is registered for offline posting under its task action.
            this.deviceProcessors.Values.ForEach(processor =>
            {
                EventManager.Instance.Add(processor);
                this.offlineDeviceProcessor.RegisterBatchPoster(processor.TaskAction, processor.BatchPoster);
            });
        }

        public void UpdateExternalTasks(IEnumerable<Task> tasks)
        {
            // Materialized once because the tasks are read twice, first for batch sizes and then
            // for the schedule.
            var tasksList = tasks.ToList();
            Logger.Log("[AgentService] (UpdateExternalTasks) Re-populating {0} tasks to 'External Tasks' Scheduler.", tasksList.Count);

            this.UpdateBatchPostingSettings(tasksList);

            this.externalSchedule.Repopulate(tasksList, false);
        }

        /// <summary>
        /// For each of the four identifiers, it takes the first task whose Identifier ends with
        /// that name, then that task's first action whose Type ends with it. If the action's
        /// configuration supplies settings, its ResultPosting.BatchSize is copied to the matching
        /// processor. For example, a Status task whose action carries BatchSize 50 sets the Status
        /// poster to 50. An identifier ending in "OnDemandDiscovery" also matches the "Discovery"
        /// suffix, and the OnDemandDiscovery processor itself is never updated here.
        /// </summary>
        private void UpdateBatchPostingSettings(IReadOnlyList<Task> tasks)
        {
            var identifiers = new[] { "Discovery", "Status", "Supplies", "Usage" };
            foreach (string identifier in identifiers)
            {
                var task = tasks.FirstOrDefault(t => t.Identifier.EndsWith(identifier, StringComparison.Ordinal));
                var taskAction = task?.First(action => action.Type.EndsWith(identifier, StringComparison.Ordinal));
                if (taskAction?.Configuration is IBaseSettingsProvider configuration)
                {
                    var batchSize = configuration.Settings.ResultPosting.BatchSize;
                    this.deviceProcessors[identifier].BatchPoster.BatchSize = batchSize;
                    Logger.Log("[AgentService] (UpdateBatchPostingSettings) Batch Size for '{0}' set to {1}.", identifier, batchSize);
                }
            }
        }
        
        /// <summary>
        /// Pushes the registration and communication configuration to MfpClient when it is
        /// installed. When a restart is requested, it stops and then starts that client's service
        /// through RobustStop and RobustStart, passing 2 and a 30-second delay to each. Every
        /// exception is logged and swallowed.
        /// </summary>
        private void SyncToMfpClientNothrowIfInstalled(
            object state)
        {
            try
            {
                var mfpClient = new MfpClientIntegration();
                Logger.Log("[AgentService] (SyncToMfpClientNothrowIfInstalled) MfpClient detected: {0}",mfpClient.IsMfpClientInstalled);
                mfpClient.PushToMfpServiceIfInstalled(
                    this.registration, 
                    AgentConfiguration.Instance.Communication,
                    out bool mfpClientRestartRequested);

                if (mfpClientRestartRequested)
                {
                    Logger.Log(
                        "[AgentService] (SyncToMfpClientNothrowIfInstalled) Registration and Communication configuration pushed to MfpClient.");

                    var mfpServiceName = mfpClient.MfpServiceName;
                                   var retryDelay = TimeSpan.FromSeconds(30);
                    ServiceOperations.RobustStop(mfpServiceName, 2, retryDelay);
                    ServiceOperations.RobustStart(mfpServiceName, 2, retryDelay);

                    Logger.Log(
                        "[AgentService] (SyncToMfpClientNothrowIfInstalled) {0} restarted.",
                        mfpServiceName);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex,
                    "[AgentService] (SyncToMfpClientNothrowIfInstalled)");
            }
        }

        /// <summary>
        /// Read and written from the worker, the SCM thread and incoming service calls, hence the
        /// interlocked write.
        /// </summary>
        private bool IsInitialized
        {
            get { return this.initialized == 1; }
            set { Interlocked.Exchange(ref this.initialized, value ? 1 : 0); }
        }

        public TaskSchedule ExternalSchedule => this.externalSchedule;

        public Version LatestAgentVersion => this.updatesProcessing.LatestAgentVersion;

        public void ApplyLatestUpdate(int initiatorSessionId)
        {
            // Returns at once; the update runs on a background task for the given session id and
            // is executed through ExecuteNoThrow.
            System.Threading.Tasks.Task.Factory.StartNew(() => this.updatesProcessing.ExecuteNoThrow(new UpdatesProcessing.UpdateProcessingConfiguration(initiatorSessionId)));
        }

        public bool IsUpdateRunning => this.updatesProcessing.IsManualUpdateTriggered;

        public string GetAgentStateForDisplay()
        {
            return this.healthReport.GetAgentStateForDisplay();
        }

        public IOfflineDeviceProcessor OfflineDeviceProcessor => this.offlineDeviceProcessor;

        public IAgentConfiguration Configuration => AgentConfiguration.Instance;

        /// <summary>
        /// Service Registration Information.
        /// </summary>
        public AgentRegistration Registration => this.registration ?? throw new InvalidOperationException("Registration not instantiated.");

        public ChannelManager<IMetersAndAlertsService> ChannelManager
            => this.channelManager ?? throw new InvalidOperationException("ChannelManager not instantiated.");

        /// <summary>
        /// Gets configuration folder path.
        /// </summary>
        public string CachedConfigurationFolder => AgentConfiguration.Instance.Product.ConfigurationPath;

        public void StartAgentUpdate(object updateProcessingConfiguration)
        {
            // Same as ApplyLatestUpdate, but the caller supplies the whole configuration object.
            System.Threading.Tasks.Task.Factory.StartNew(() => this.updatesProcessing.ExecuteNoThrow(updateProcessingConfiguration));
        }

        public void ReportOperationStatus(OperationStatusUpdate update, bool noThrow = false)
        {
            try
            {
                var serverChannel = this.ChannelManager.GetChannel();
                serverChannel.UpdateOperationStatus(this.Registration.AgentGuid, update);
                this.ChannelManager.PoolChannel(serverChannel);
            }
            catch (Exception ex) when (noThrow)
            {
                Logger.Log("[AgentService] ReportOperationStatus failed with exception - " + ex.Message);
            }
        }
    }
}
