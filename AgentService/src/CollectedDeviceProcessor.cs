/*
 * Buffers devices reported by asset-collection events for one task action and uploads them in
 * batches. Each reported asset is mapped to a Device and checked against every filter under
 * lockObject. It then goes into the current CollectedDevice, either as cached or as filtered out.
 * A flush is triggered when an operation completes or when the optional one-shot timer elapses.
 * StartProcessingCollectedDevices swaps the buffer for a fresh one, tells the filters that
 * collection completed, and queues ProcessCollectedDevices on the thread pool. That method dumps
 * data when configured, records the filtered count to a diagnostics file, and posts the cached
 * devices. Rejected devices go to the offline processor for resend, and the filters are reset.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Timers;
    using ElteLix.AssetManagement.Asset;
    using ElteLix.AssetManagement.Eventing;
    using ElteLix.AssetManagement.Library;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.ManagedPrintServices.Client.Agent.Common;
    using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
    using ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing;
    using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
    using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
    using Timer = System.Timers.Timer;
    using ArgumentValidator = ElteLix.Library.ArgumentValidator;

    /// <summary>
    /// Queues device collected event to later by processed.
    /// </summary>
    internal sealed class CollectedDeviceProcessor : AssetCollectedEventSubscriber
    {
        /// <summary>
        /// Null when the configured interval is not positive, so every use goes through IfNotNull
        /// or a null check.
        /// </summary>
        private Timer processCollectedDataTimer;
        /// <summary>
        /// Replaced with a new instance on every flush and only read or swapped while lockObject is
        /// held.
        /// </summary>
        private CollectedDevice collectedDevice = new CollectedDevice();
        private readonly object lockObject = new object();
        private readonly List<IDeviceProcessFilter> deviceFilters;

        /// <summary>
        /// The params array is turned into a list, so a null array makes ToList throw before the
        /// other constructor runs its validation.
        /// </summary>
        public CollectedDeviceProcessor(string taskAction, IAgentService agentService, params IDeviceProcessFilter[] deviceFilters)
            : this(taskAction, agentService, deviceFilters.ToList())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CollectedDeviceProcessor" /> class.
        /// </summary>
        /// <param name="taskAction">The task action.</param>
        /// <param name="agentService">The agent service.</param>
        /// <param name="deviceFilters">The device filters used to filter the collected devices before uploading to the server.</param>
        /// <exception cref="ArgumentNullException">agentService.</exception>
        public CollectedDeviceProcessor(string taskAction, IAgentService agentService, List<IDeviceProcessFilter> deviceFilters)
            : base(taskAction)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty(nameof(taskAction), taskAction);
            ArgumentValidator.ValidateArgumentNotNull(nameof(agentService), agentService);
            ArgumentValidator.ValidateArgumentNotNull(nameof(deviceFilters), deviceFilters);

            this.TaskAction = taskAction;
            this.AgentService = agentService ?? throw new ArgumentNullException(nameof(agentService));
            // Null filters are dropped here, so AcceptDevice and the ForEach notifications never
            // call into a null filter.
            this.deviceFilters = deviceFilters.Where(filter => filter != null).ToList();
            // The poster is bound to this task action and to the registered agent's GUID and
            // channel manager.
            this.BatchPoster = new DeviceBatchPoster(taskAction, agentService.Registration.AgentGuid, agentService.ChannelManager)
            {
                DumpRejectedData = AgentConfiguration.Instance.AgentService.DumpCollectedData
            };

            // The timer has to exist before InitializeEventHandlers, which attaches the Elapsed
            // handler only when the timer is not null.
            InitializeProcessTimer();
            InitializeEventHandlers();
        }

        public IAgentService AgentService { get; }

        public DeviceBatchPoster BatchPoster { get; }

        public string TaskAction { get; }

        private string LogPrefix => string.Format(CultureInfo.CurrentCulture, "[CollectedDeviceProcessor] [{0}]", this.TaskAction);

        private bool AcceptDevice(Device device)
        {
            // Every filter must accept. With no filters, All returns true, so every device passes.
            // All stops at the first rejection, so later filters never see that device, which
            // matters for stateful filters such as StatusTransitionFilter that cache on accept.
            return this.deviceFilters.All(filter => filter.AcceptDevice(device));
        }

        private void EnableProcessCollectedDataTimer(bool enabled)
        {
            // Does nothing when the timer is disabled by configuration.
            processCollectedDataTimer.IfNotNull(t => t.Enabled = enabled);
        }

        private static string FormFilterCountFilePath(string taskAction)
        {
            // For example, task action "Scan" gives "FilteredOutDevices_Scan_Count.txt" under the
            // diagnostics path.
            return Path.Combine(
                 AgentConfiguration.Instance.Product.DiagnosticsPath,
                 string.Format(CultureInfo.InvariantCulture, "FilteredOutDevices_{0}_Count.txt", taskAction));
        }

        /// <summary>
        /// Returns 0 when no count file exists and -1 when the file cannot be read or parsed.
        /// Otherwise it returns the count written by the last flush for this task action.
        /// </summary>
        public static int GetCountOfDevicesFiltered(string taskAction)
        {
            int deviceAmount = 0;
            string filePath = FormFilterCountFilePath(taskAction);

            if (File.Exists(filePath))
            {
                try
                {
                    deviceAmount = Convert.ToInt32(File.ReadAllText(filePath));
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "[CollectedDeviceProcessor] (GetCountOfDevicesFiltered) Failed to read the number of filtered devices for the last action '{0}'. {1}", taskAction, e.Message);
                    deviceAmount = -1;
                }
            }

            return deviceAmount;
        }

        private void InitializeEventHandlers()
        {
            this.AssetDataCollected += this.OnDeviceDataCollected;
            this.OperationStarted += this.OnOperationStarted;
            // Completion of an operation flushes whatever has been buffered so far.
            this.OperationCompleted += (_, _) => this.StartProcessingCollectedDevices();

            this.processCollectedDataTimer.IfNotNull(
                t =>
                    {
                        // The timer gives long-running tasks intermediate uploads without waiting
                        // for OperationCompleted.
                        t.Elapsed += (_, _) =>
                        {
                            Logger.Log("{0} (ProcessCollectedDataTimer.Elapsed) Timer has triggered an automatic flush of devices to server.", LogPrefix);

                            this.StartProcessingCollectedDevices();
                        };
                    });
        }

        private void InitializeProcessTimer()
        {
            // Some plugin agent tasks can take a long time to complete (i.e. hours). This caches any collected assets since their
            // invocation in the hopes that we would catch it early on by checking periodically and not tie up the uploading for too long.
            TimeSpan processCollectedDataInterval = AgentConfiguration.Instance.AgentService.ProcessCollectedDataInterval;
            // A zero or negative interval disables periodic flushing entirely, so uploads then
            // happen only on completion.
            if (processCollectedDataInterval > TimeSpan.Zero)
            {
                Logger.Log("{0} (InitializeProcessTimer) Initializing process timer to fire every {1:0.##} minutes once collection begins.", LogPrefix, processCollectedDataInterval.TotalMinutes);

                // With AutoReset off, the timer fires once per arming. An accepted device arms it,
                // and the next flush disarms it.
                this.processCollectedDataTimer = new Timer(processCollectedDataInterval.TotalMilliseconds);
                this.processCollectedDataTimer.AutoReset = false;
            }
            else
            {
                Logger.Log("{0} (InitializeProcessTimer) Process timer is disabled.", LogPrefix);
            }
        }

        private void OnDeviceDataCollected(object sender, AssetDataCollectedEventArgs e)
        {
            // Mapping happens outside the lock. Only filtering and buffering, which touch shared
            // state, are serialized.
            var device = AssetDeviceMapper.ToDevice(e.AssetData, true);
            lock (lockObject)
            {
                // Filters run under lockObject, so they never overlap with the CollectionStarted,
                // CollectionCompleted or Reset notifications, which take the same lock.
                if (AcceptDevice(device))
                {
                    Logger.Log("{0} (OnDeviceDataCollected) Device collected @ {1}.", this.LogPrefix, device.IPAddress);
                    collectedDevice.CachedDevices.Add(device);
                    // Only accepted devices arm the timer. Filtered-out devices alone never
                    // trigger a timed flush.
                    this.EnableProcessCollectedDataTimer(true);
                }
                else
                {
                    Logger.Log("{0} (OnDeviceDataCollected) Device filtered @ {1} with reasons '{2}'.", this.LogPrefix, device.IPAddress, device.FilteredReason);
                    collectedDevice.FilteredOutDevices.Add(device);
                }
            }
        }

        private void OnOperationStarted(object sender, OperationStartedEventArgs e)
        {
            lock (lockObject)
            {
                // Lets each filter prepare for a new collection pass before devices arrive.
                this.deviceFilters.ForEach(filter => filter.CollectionStarted());
            }
        }

        private void ProcessCollectedDevices(object stateObject)
        {
            // Builds names such as "Devices_<task action>_<time tag>.txt", stamped with local time
            // when the dump is written.
            Func<string, string> formTaggedFilename = category =>
            {
                var fileTag = Utility.ToTaggedFilename(DateTime.Now);

                return string.Format(CultureInfo.InvariantCulture, category + "_{0}_{1}.txt", TaskAction, fileTag);
            };

            // The local variable shadows the field, so this method works only on the detached
            // snapshot handed over by StartProcessingCollectedDevices, never on the live buffer.
            var collectedDevice = stateObject.As<CollectedDevice>();
            // Everything is caught and logged, because an exception escaping a thread-pool work
            // item would end the process.
            try
            {
                if (collectedDevice.CachedDevices.Count > 0 && AgentConfiguration.Instance.AgentService.DumpCollectedData)
                {
                    Utility.DumpDevices(collectedDevice.CachedDevices, formTaggedFilename.Invoke("Devices"));
                }

                if (collectedDevice.FilteredOutDevices.Count > 0 && AgentConfiguration.Instance.AgentService.DumpCollectedData)
                {
                    Utility.DumpDevices(collectedDevice.FilteredOutDevices, formTaggedFilename.Invoke("FilteredOutDevices"));
                }

                // Written on every flush, including a count of zero, so GetCountOfDevicesFiltered
                // reflects the most recent flush.
                RecordCountOfDevicesFiltered(collectedDevice.FilteredOutDevices.Count);

                if (collectedDevice.CachedDevices.Count > 0)
                {
                    // PostDevices returns the devices the server did not accept; an empty list
                    // means all were posted.
                    IList<Device> rejectedDevices = this.BatchPoster.PostDevices(collectedDevice.CachedDevices);
                    if (rejectedDevices.Count > 0)
                    {
                        Logger.Log("{0} (ProcessCollectedDevices) Add {1} devices for resend.", LogPrefix, rejectedDevices.Count);
                        this.AgentService.OfflineDeviceProcessor.AddDevicesForResend(rejectedDevices, TaskAction);

                        lock (lockObject)
                        {
                            // Clearing filter state, such as StatusTransitionFilter's cache, means
                            // later reports of these devices are not suppressed against data that
                            // never reached the server.
                            this.deviceFilters.ForEach(filter => filter.Reset());
                        }
                    }

                    if (rejectedDevices.Count > 0 && AgentConfiguration.Instance.AgentService.DumpCollectedData)
                    {
                        Utility.DumpDevices(rejectedDevices, formTaggedFilename.Invoke("DevicesForResend"));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{0} (ProcessCollectedDevices) Failed to process collected device data. {1}", this.LogPrefix, e.Message);
            }
        }

        private void RecordCountOfDevicesFiltered(int filteredDeviceCount)
        {
            try
            {
                Logger.Log("{0} (RecordCountOfDevicesFiltered) {1} devices were filtered during the last '{2}' collection.", LogPrefix, filteredDeviceCount, TaskAction);
                File.WriteAllText(
                    FormFilterCountFilePath(TaskAction),
                    filteredDeviceCount.ToString());
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{0} (RecordCountOfDevicesFiltered) Failed to record the number of filtered devices ({1}) during the last '{2}' collection. {3}", LogPrefix, filteredDeviceCount, TaskAction, e.Message);
            }
        }

        private void StartProcessingCollectedDevices()
        {
            // Snapshot that takes ownership of the current lists, so they can be processed outside
            // the lock.
            var currentCollectedDevice = new CollectedDevice();
            lock (lockObject)
            {
                // Disarming first stops the timer from triggering a second flush for data that is
                // already being handed off.
                this.EnableProcessCollectedDataTimer(false);

                // The lists are handed over by reference and the field then gets fresh lists, so
                // new events never add to lists being processed.
                currentCollectedDevice.CachedDevices = this.collectedDevice.CachedDevices;
                currentCollectedDevice.FilteredOutDevices = this.collectedDevice.FilteredOutDevices;

                this.collectedDevice = new CollectedDevice();

                // Filters are told that collection completed within the same lock as the swap.
                this.deviceFilters.ForEach(filter => filter.CollectionCompleted());
            }

            // Uploading runs on the thread pool, so the event handler or timer callback returns
            // immediately.
            ThreadPool.QueueUserWorkItem(this.ProcessCollectedDevices, currentCollectedDevice);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is closed and cleared only once, on explicit disposal.
            if (disposing && !this.IsDisposed)
            {
                if (this.processCollectedDataTimer != null)
                {
                    this.processCollectedDataTimer.Close();
                    this.processCollectedDataTimer = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// A pair of lists holding the devices accepted and rejected since the last flush.
        /// </summary>
        private class CollectedDevice
        {
            public List<Device> CachedDevices { get; set; } = new List<Device>();

            public List<Device> FilteredOutDevices { get; set; } = new List<Device>();
        }
    }
}
