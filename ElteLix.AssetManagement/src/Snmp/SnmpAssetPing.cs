namespace ElteLix.AssetManagement.Snmp
{
    using Lextm.SharpSnmpLib;
    using Lextm.SharpSnmpLib.Messaging;
    using ElteLix.AssetManagement.AssetDataCollectorProfile;
    using ElteLix.AssetManagement.Asset;
    using ElteLix.AssetManagement.Configuration;
    using ElteLix.AssetManagement.Library;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.AssetManagement.Library.Logging;
    using ElteLix.AssetManagement.Library.Snmp;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Initiates the pinging of IP addresses of declared devices in a provider and saves correctly identified devices in a queue for collection purposes.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "assetCollectionQueue disposed per action")]
    internal class SnmpAssetPing : SnmpPing, ISnmpAssetPing
    {
        /// <summary>
        /// Private: current progress count
        /// </summary>
        private long current;

        /// <summary>
        /// Private: number of responses to ping
        /// </summary>
        private long discoveredAssets;

        /// <summary>
        /// Private: whether discovered devices are queued for collection
        /// </summary>
        private bool profileContainsCollector;

        /// <summary>
        /// Private member for the option that chooses how to initiate collection.
        /// </summary>
        private SnmpPingControlOption controlOption;

        /// <summary>
        /// Private member for SNMP asset to SNMP profile and data.
        /// </summary>
        private IAssetDataCollectorProfile assetDataCollectorProfile;

        /// <summary>
        /// Private member for SNMP extract profile and data.
        /// </summary>
        private SnmpAssetDataValueCollector snmpAssetDataValueCollector;

        /// <summary>
        /// Private member for the asset collection queue.
        /// </summary>
        private BlockingCollection<KeyValuePair<IAsset, IAssetData>> assetCollectionQueue;

        /// <summary>
        /// Initializes a new instance of the <see cref="SnmpAssetPing"/> class.
        /// </summary>
        /// <param name="assetManagementConfiguration">The Asset Management Configuration</param>
        /// <param name="assetDataCollectorProfile">The Asset Data Collector Profile</param>
        /// <param name="protocolConfigurations">Collection of SNMP protocol configurations to be used for pings and collection</param>
        /// <param name="controlOption">An enum to control how collection is (or is not) initiated</param>
        /// <param name="messageReceiverfactory">SNMP message receiver factory</param>
        public SnmpAssetPing(
            IAssetManagementConfiguration assetManagementConfiguration,
            IAssetDataCollectorProfile assetDataCollectorProfile,
            ISnmpProtocolConfigurations protocolConfigurations,
            SnmpPingControlOption controlOption,
            ISnmpMessageReceiverFactory messageReceiverfactory)
            : base(assetManagementConfiguration, messageReceiverfactory)
        {
            this.SnmpProtocolConfigurations = protocolConfigurations;
            this.assetDataCollectorProfile = assetDataCollectorProfile;
            this.controlOption = controlOption;

            // The V3 flag and the V1 list are copied from the configuration set at construction
            // time. Later changes to that set are not reflected in them.
            this.hasV3Configuration = protocolConfigurations.HasV3Configs;
            this.V1Configurations = protocolConfigurations.V1Configurations;

            // Single throws if the profile has no collector named "SnmpPing" or has more than one.
            // Construction therefore requires exactly one.
            assetDataCollectorProfile.Collectors
                .Single(assetDataCollector => assetDataCollector.Name == "SnmpPing")
                .As<AssetDataCollector>()
                .IfNotNull(assetDataCollector =>
                {
                    // Support simple "AssetDataCollectors" snmpPing collector... to keep consistent with non-pings extraction only collector style (Equipment TCP/IP Printer Ping)
                    if (assetDataCollector.Collectors == null && assetDataCollector.AssetDataCollectors.Length == 1)
                    {
                        // A wrapper with no Collectors and exactly one nested AssetDataCollector
                        // is replaced by that nested entry, so the lookup below works on either
                        // profile shape.
                        assetDataCollector = assetDataCollector.AssetDataCollectors[0]; // For reasons of simplicity...
                    }

                    // If no SnmpAssetDataCollector is found here, snmpAssetDataValueCollector
                    // stays null. SendPingToAgents then skips pinging altogether.
                    assetDataCollector.Collectors.Single()
                    .As<global::ElteLix.AssetManagement.AssetDataCollectorProfile.SnmpAssetDataCollector>()
                    .IfNotNull(snmpAssetDataCollector =>
                    {
                        this.snmpAssetDataValueCollector = snmpAssetDataCollector.AssetDataCollectors.Single().As<SnmpAssetDataValueCollector>();
                    });
                });

            // Queueing for collection needs both a control option other than PingOnly and exactly
            // one "Collection" collector. SingleOrDefault throws if there are duplicates.
            this.profileContainsCollector = controlOption != SnmpPingControlOption.PingOnly
                && assetDataCollectorProfile.Collectors.SingleOrDefault(assetDataCollector => assetDataCollector.Name == "Collection") != null;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="SnmpAssetPing"/> class.
        /// </summary>
        /// <param name="assetManagementConfiguration">The Asset Management Configuration</param>
        /// <param name="assetDataCollectorProfile">The Asset Data Collector Profile</param>
        /// <param name="protocolConfigurations">Collection of SNMP protocol configurations to be used for pings and collection</param>
        /// <param name="runCollectionAfterDiscovery">
        /// When <b>true</b>, forces discovery to complete before running collection. Otherwise collection is run immediately after
        /// a successful ping is received.
        /// </param>
        public SnmpAssetPing(
            IAssetManagementConfiguration assetManagementConfiguration,
            IAssetDataCollectorProfile assetDataCollectorProfile,
            ISnmpProtocolConfigurations protocolConfigurations,
            bool runCollectionAfterDiscovery)
            :
            this(assetManagementConfiguration, assetDataCollectorProfile, protocolConfigurations, RunCollectionAfterDiscoveryToControlOption(runCollectionAfterDiscovery), new SnmpMessageReceiverFactory())
        {
        }

        /// <summary>
        /// Completed event used for asset discovery operation.
        /// </summary>
        public event EventHandler<AssetDiscoveryOperationCompletedEventArgs> AssetPingingCompleted;

        /// <summary>
        /// Used for asset responded to ping event.
        /// </summary>
        public event EventHandler<AssetDataCollectedEventArgs> AssetRespondedToPing;

        /// <summary>
        /// Used for operation progress event.
        /// </summary>
        public event EventHandler<OperationProgressEventArgs> OperationProgress;

        /// <summary>
        /// Gets or sets the number of responses from pining.
        /// </summary>
        public int DiscoveredAssets
        {
            get
            {
                // Convert.ToInt32 throws OverflowException if the 64-bit counter has passed
                // int.MaxValue. The backing field is a long so that Interlocked can be used on it.
                return Convert.ToInt32(Interlocked.Read(ref this.discoveredAssets));
            }

            set
            {
                Interlocked.Exchange(ref this.discoveredAssets, Convert.ToInt64(value));
            }
        }

        /// <summary>
        /// Gets or sets the total count of progress
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// Gets or sets the current progress count
        /// </summary>
        public int Current
        {
            get
            {
                return Convert.ToInt32(Interlocked.Read(ref this.current));
            }

            set
            {
                Interlocked.Exchange(ref this.current, Convert.ToInt64(value));
            }
        }

        // Protected interface

        /// <summary>
        /// Private: Queues candidate for collection if device has responded to our ping.
        /// </summary>
        /// <param name="asset">IAsset object</param>
        /// <param name="collectedAssetData">The data that was obtained from parsing rules</param>
        private void QueueForCollection(IAsset asset, IAssetData collectedAssetData)
        {
            Logger.Log("[SnmpAssetPing] (QueueForCollection) Device discovered; Queue candidate for collection '{0}'.", asset);

            // Collected values are put first and the asset's own data is merged in after them. The
            // defaults below only fill keys that are still empty after the merge.
            IMutableAssetData assetData = new AssetData(collectedAssetData).Merge(asset.Data);
            if (!assetData.HasValueFor("Asset.ReadTime"))
            {
                assetData["Asset.ReadTime"] = DateTime.UtcNow;
            }

            if (!assetData.HasValueFor("Asset.Hostname") && !string.IsNullOrEmpty(asset.Hostname))
            {
                assetData["Asset.Hostname"] = asset.Hostname;
            }

            // Both None and null are excluded, so no placeholder address is written into the asset
            // data.
            if (!assetData.HasValueFor("Asset.IPAddress") && !IPAddress.None.Equals(asset.IPAddress) && asset.IPAddress != null)
            {
                assetData["Asset.IPAddress"] = asset.IPAddress.WithoutScopeId();
            }

            asset.GetAddress<ISnmpAssetAddress>().IfNotNull(snmpAddress => snmpAddress.AddTo(assetData));

            // Without a collector there is no queue consumer. The device is then reported at once
            // and progress is counted here instead of in ExecuteCollectionFor.
            if (this.profileContainsCollector)
            {
                try
                {
                    // Add throws InvalidOperationException once CompleteAdding has run. Late async
                    // ping replies land in the catch below and are dropped.
                    this.assetCollectionQueue.Add(new KeyValuePair<IAsset, IAssetData>(asset, assetData));
                }
                catch (InvalidOperationException ioException)
                {
                    // Do not let any outstanding async SNMP pings succeed after we've closed the discovery
                    Logger.LogError(ioException, "[SnmpAssetPing] (QueueForCollection) Device discovery after assetCollectionQueue marked as completed - {0}", asset);
                }
            }
            else
            {
                Logger.Log("[SnmpAssetPing] (QueueForCollection) No collector defined. Skip collection...");
                this.InvokeAssetRespondedToPing(asset, assetData);
                this.OperationProgress.TryInvoke(this, new OperationProgressEventArgs(this, "SnmpAssetPing", this.Total, this.IncrementProgress()));
            }
        }

        /// <summary>
        /// Processes assets collection queue.
        /// </summary>
        private void ProcessAssetCollectionQueue()
        {
            int concurrencyLimit = this.assetManagementConfiguration.CollectionSettings.ConcurrencyLimit;
            // The semaphore has at least one slot, so a limit of zero or less still collects one
            // device at a time.
            SemaphoreSlim concurrencyQueueControl = new SemaphoreSlim(Math.Max(1, concurrencyLimit));
            Logger.Log(
                "[SnmpAssetPing] (ProcessAssetCollectionQueue) Using configuration: ConcurrencyLimit = {0}, ControlOption = {1}, ProtocolConfigurations = [{2}], DefaultPort = {3}, RequestTimeout = {4}ms, RequestRetries = {5}, PingRequestDelay = {6}ms.",
                concurrencyLimit,
                this.controlOption,
                this.SnmpProtocolConfigurations.ToString(),
                this.assetManagementConfiguration.SnmpConfiguration.DefaultPort,
                this.assetManagementConfiguration.SnmpConfiguration.RequestTimeout,
                this.assetManagementConfiguration.SnmpConfiguration.RequestRetries,
                this.assetManagementConfiguration.SnmpConfiguration.PingRequestDelay);

            // In CollectionAfterPing mode, collection starts only after discovery has finished
            // adding to the queue. The queue is polled every 100 ms for that.
            if (this.controlOption == SnmpPingControlOption.CollectionAfterPing)
            {
                while (!this.assetCollectionQueue.IsAddingCompleted)
                {
                    Thread.Sleep(100);
                }

                Logger.LogVerbose("[SnmpAssetPing] (ProcessAssetCollectionQueue) Discovery completed with {0} devices discovered.", this.assetCollectionQueue.Count);
                // The pause is capped at 3 seconds, or RequestTimeout if that is shorter. This
                // presumably gives in-flight replies time to settle.
                Thread.Sleep(Math.Min(3000, this.assetManagementConfiguration.SnmpConfiguration.RequestTimeout));
            }

            int stallWarningTime;
            while (true)
            {
                try
                {
                    // Take blocks until an item arrives. Once the queue is empty and marked
                    // complete, it throws InvalidOperationException, which ends the loop.
                    KeyValuePair<IAsset, IAssetData> assetDataPair = this.assetCollectionQueue.Take(CancellationTokenSource.Token);

                    // Take now a pending assetData from defined BlockingCollection, lock a semaphore slot to sync queueAccess.
                    concurrencyQueueControl.Wait(CancellationTokenSource.Token);
                    Logger.LogVerbose("[SnmpAssetPing] (ProcessAssetCollectionQueue) Starting collector task ({0} in total {1})...", concurrencyLimit - concurrencyQueueControl.CurrentCount, concurrencyLimit);

                    this.ExecuteCollectionFor(assetDataPair.Key, assetDataPair.Value)
                        .ContinueWith(t => concurrencyQueueControl.Release());
                }
                catch (InvalidOperationException)
                {
                    Logger.LogVerbose("[SnmpAssetPing] (ProcessAssetCollectionQueue) Collection Queue has been marked as completed.");
                    break;
                }
                catch (OperationCanceledException)
                {
                    Logger.Log("[SnmpAssetPing] (ProcessAssetCollectionQueue) Operation cancelled.");
                    break;
                }
            }

            Logger.Log("[SnmpAssetPing] (ProcessAssetCollectionQueue) Wait for all collectors to finish...");
            stallWarningTime = Environment.TickCount;
            // All slots are back only when every collection task has released its own. The check
            // compares against the semaphore size, which is at least one. Stalls are logged every
            // 300000 ms, which is 5 minutes.
            while (concurrencyQueueControl.CurrentCount < Math.Max(1, concurrencyLimit))
            {
                // Wait for async tasks in ExecuteCollectionFor to release "slots"
                if ((Environment.TickCount - stallWarningTime) > 300000) // Warn every 5 minutes
                {
                    stallWarningTime = Environment.TickCount;
                    Logger.LogError("[SnmpAssetPing] (ProcessAssetCollectionQueue) {0} collectors are still running after another 5 minutes.", concurrencyLimit - concurrencyQueueControl.CurrentCount);
                }

                Thread.Sleep(100);
            }

            Logger.Log("[SnmpAssetPing] (ProcessAssetCollectionQueue) Finished.");
        }

        /// <summary>
        /// Runs the SnmpAssetDataCollector for one asset.
        /// </summary>
        /// <param name="asset">IAsset object</param>
        /// <param name="assetData">AssetData object</param>
        /// <returns>A Task</returns>
        private Task ExecuteCollectionFor(IAsset asset, IAssetData assetData)
        {
            return Task.Factory.StartNew(() =>
            {
                Logger.Log("[SnmpAssetPing] (ExecuteCollectionFor) Asset @ {0}", asset.ToString());
                try
                {
                    (asset.Data as IMutableAssetData).IfNotNull(data => data["$Discovered"] = true); // Allow discoveryData / assetData Tests
                    assetData = this.assetDataCollectorProfile.Collect(new AssetProvider(new[] { asset }), this.assetManagementConfiguration, this.CancellationTokenSource);
                    this.InvokeAssetRespondedToPing(asset, assetData);
                    Logger.Log("[SnmpAssetPing] (ExecuteCollectionFor) Successfully collected asset data from '{0}'", asset.ToString());
                }
                catch (ContinuationCompleteException completedContinuation)
                {
                    // A continuation that completes still reports the device, using the
                    // pre-collection asset data.
                    this.InvokeAssetRespondedToPing(asset, assetData);
                    Logger.Log("[SnmpAssetPing] (ExecuteCollectionFor) Collection from asset '{0}' completed by Continuation Test.", completedContinuation.Asset.ToString());
                }
                catch (ContinuationTerminationException)
                {
                    Logger.Log("[SnmpAssetPing] (ExecuteCollectionFor) Collection from asset '{0}' terminated by Continuation Test.", asset.ToString());
                }
                catch (OperationCanceledException)
                {
                    Logger.Log("[SnmpAssetPing] (ExecuteCollectionFor) Collection from asset '{0}' cancelled.", asset.ToString());
                    // The cancellation is rethrown so the task ends cancelled. The finally block
                    // still advances progress.
                    throw;
                }
                catch (System.TimeoutException)
                {
                    Logger.LogError("[SnmpAssetPing] (ExecuteCollectionFor) Collection from asset '{0}' timed out.", asset.ToString());
                }
                catch (Lextm.SharpSnmpLib.SnmpException failed)
                {
                    Logger.LogError("[SnmpAssetPing] (ExecuteCollectionFor) Collection from asset '{0}' Failed due to '{1}'.", asset, failed.Message);
                }
                finally
                {
                    this.OperationProgress.TryInvoke(this, new OperationProgressEventArgs(this, "SnmpAssetPing", this.Total, this.IncrementProgress()));
                }
            }, CancellationTokenSource.Token).LogExceptions("[SnmpAssetPing] (ExecuteCollectionFor) Failed to collect asset SNMP data from '{0}'.", asset.ToString());
        }

        /// <summary>
        /// Invokes the AssetRespondedToPing event with specified details.
        /// </summary>
        /// <param name="asset">Asset that was collected</param>
        /// <param name="assetData">Extracted and collected data</param>
        private void InvokeAssetRespondedToPing(IAsset asset, IAssetData assetData)
        {
            // The count rises when a device is reported, not when it answers a ping. This way
            // devices reported by async collection tasks are counted too.
            this.IncrementDiscoveredAssets(); // Increment here to allow async collection tasks to be counted (instead of Pings)
            this.AssetRespondedToPing.TryInvoke(
                this,
                new AssetDataCollectedEventArgs()
                {
                    Asset = asset,
                    AssetData = assetData
                });
        }


        /// <summary>
        /// Private: Increment the discovered assets member variable
        /// </summary>
        /// <returns>The discovered assets value</returns>
        /// <exception cref="System.OverflowException">If the member variable's value exceeds the max value for an integer.</exception>
        // discoveredAssets should never count as high as an Integer, but added to prevent overflow potential.
        private int IncrementDiscoveredAssets()
        {
            // Convert.ToInt32 throws OverflowException instead of letting the count wrap to a
            // negative number.
            return Convert.ToInt32(Interlocked.Increment(ref this.discoveredAssets));
        }

        /// <summary>
        /// Private: Increment the progress count member variable while protecting against the potential overflow
        /// </summary>
        /// <returns>The progress count value</returns>
        /// <exception cref="System.OverflowException">If the member variable's value exceeds the max value for an integer.</exception>
        private int IncrementProgress()
        {
            return Convert.ToInt32(Interlocked.Increment(ref this.current));
        }

        /// <summary>
        /// Private: Counts the number of assets in the provider making sure that the max value for an integer is not exceeded.
        /// </summary>
        /// <param name="assetProvider">The asset provider</param>
        /// <returns>The count of the number of assets in the asset provider.</returns>
        /// <exception cref="System.ObjectDisposedException">If the CancellationTokenSource associated with this has been disposed.</exception>
        /// <exception cref="System.OperationCanceledException">Not really an exception: If the CancellationTokenSource associated with this object has been initiated.</exception>
        /// <exception cref="System.InvalidOperationException">If the current count does not fit in an Int32.</exception>
        private int CountIfNotCancelled(IAssetProvider assetProvider)
        {
            int count = 0;
            foreach (IAsset asset in assetProvider)
            {
                count++;
                // Cancellation is checked only every 256 items, when the low 8 bits are all ones,
                // for example at 255, 511 and 767.
                if (this.CancellationTokenSource != null)
                {
                    if ((count & 0xff) == 0xff) // == count % 256, check every 256th step
                    {
                        this.CancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }
                }

                // Counting stops at int.MaxValue so the total can be stored in an int.
                if (count == int.MaxValue)
                {
                    throw new InvalidOperationException("Range is too big - integer maximum reached");
                }
            }

            return count;
        }

        /// <summary>
        /// Responsible for reinitializing the state of the communication.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();

            this.DiscoveredAssets = 0;
            this.Current = 0;

            // The queue from the previous run is disposed and replaced, so each run starts with an
            // empty queue that is still open for adding.
            this.assetCollectionQueue.IfNotNull(q => q.Dispose());
            this.assetCollectionQueue = new BlockingCollection<KeyValuePair<IAsset, IAssetData>>();
        }

        /// <summary>
        /// Attempts to send ICMP echo requests to the assets that are found within the provider given the previous configuration.
        /// </summary>
        /// <param name="assetProvider">A provider for the assets with their configuration aligned</param>
        public override void SendPingToAgents(IAssetProvider assetProvider)
        {
            this.Reset();
            try
            {
                this.pingInstrumentation.Report("Started");
                // The provider is enumerated once only to find the total for progress reports. It
                // is enumerated again when the pings are sent.
                this.Total = this.CountIfNotCancelled(assetProvider);
                this.pingInstrumentation.Report("Addresses to scan", this.Total);

                Logger.Log("[SnmpAssetPing] (SendPingToAgents) Starting to ping {0} addresses...", this.Total);

                SnmpAssetDataValueCollector assetCollector = this.snmpAssetDataValueCollector;
                if (assetCollector != null)
                {
                    // The consumer starts before the pings are sent, so in ConcurrentCollection
                    // mode collection runs alongside discovery.
                    using (System.Threading.Tasks.Task processQueueTask = Task.Factory.StartNew(this.ProcessAssetCollectionQueue))
                    {
                        try
                        {
                            base.SendPingToAgents(assetProvider);

                            // Tell the assetCollectionQueue that we're done adding so it can finish once unloaded
                            this.assetCollectionQueue.CompleteAdding();
                            this.AssetPingingCompleted.TryInvoke(
                                this,
                                new AssetDiscoveryOperationCompletedEventArgs(this, "SnmpAssetPing")
                                {
                                    DiscoveredAssets = this.DiscoveredAssets,
                                    Total = this.Total
                                });
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("[SnmpAssetPing.SendPingToAgents] Abort due to exception: {0}", ex.Message);
                            // Completing the queue here releases the consumer's Take, so the Wait
                            // in the finally block cannot block forever after a failure.
                            this.assetCollectionQueue.CompleteAdding();
                            throw;
                        }
                        finally
                        {
                            // Wait for ProcessAssetCollectionQueue to finish collecting
                            Logger.LogVerbose("[SnmpAssetPing.SendPingToAgents] Waiting for collection task.");
                            // The queue is disposed only after the consumer task has ended,
                            // because disposing it while Take is running would fail. Setting it to
                            // null makes late QueueForCollection calls throw.
                            processQueueTask.Wait();
                            this.assetCollectionQueue.IfNotNull(q => q.Dispose());
                            this.assetCollectionQueue = null;
                        }
                    }
                }
            }
            finally
            {
                this.pingInstrumentation.Report("Finished");
                Logger.LogVerbose(this.pingInstrumentation.Summary);
            }
        }

        /// <summary>
        /// Processes the likely responses to a ping from the device and possibly queue it for collection
        /// </summary>
        /// <param name="lastMessage">The ping message that was used to contact the device</param>
        /// <param name="response">Received SNMP message</param>
        /// <param name="protocolConfigurationName">The name of a configuration that was used to talk to the device</param>
        /// <returns>True when the response appeared to ping, otherwise false</returns>
        protected override bool RespondedToPing(ISnmpPingMessage lastMessage, ISnmpMessage response, string protocolConfigurationName)
        {
            // At least one usable variable is needed before matching. An empty or unusable reply
            // goes to the error path.
            if (response.Pdu().Variables.UsableVariables().Count >= 1) // GetNext should contain 1 or 2 variables (ObjectIdentifier.ToString)
            {
                IEnumerable<string> responseObjectIdentifiers = response.Pdu().Variables.UsableVariables().Select(v => $"{v.Id}");
                if (snmpAssetDataValueCollector.ToVariables()
                        .Select(v => $"{v.Id}.")
                        .Any(ri => responseObjectIdentifiers.Any(ro => ro.StartsWith(ri, StringComparison.OrdinalIgnoreCase)))) // Do not limit matching with length
                {
                    IMutableAssetData assetData = this.snmpAssetDataValueCollector.ConvertVariablesToAssetData(response.Pdu().Variables.UsableVariables(), null);
                    // Collection reads this key to choose the protocol configuration, so it must
                    // name the configuration that got the answer.
                    assetData["Asset.SnmpSettings.ProtocolConfigurationName"] = protocolConfigurationName;  // Actually defines protocol config/scheme for collection!
                    this.SnmpProtocolConfigurations.TryGet(protocolConfigurationName, out ISnmpProtocolConfiguration protocolConfiguration);
                    lastMessage.Asset.GetAddress<ISnmpAssetAddress>().SuccessfulSnmpProtocolConfiguration = protocolConfiguration;

                    this.QueueForCollection(lastMessage.Asset, assetData);
                    return true;
                }
            }

            return this.RespondedToPingWithError(lastMessage, response);
        }

        /// <summary>
        /// Always reports that the response did not appear to be a ping response.
        /// </summary>
        /// <param name="lastMessage">The ping message that was sent to the device.</param>
        /// <param name="response">Received SNMP message</param>
        /// <returns>Always false</returns>
        protected override bool RespondedToPingWithError(ISnmpPingMessage lastMessage, ISnmpMessage response)
        {
            // Returning false means the reply did not count as a ping response. The base ping loop
            // then decides whether to retry.
            return false; // Let SnmpPingMessage deal with its ver/community
        }

        /// <summary>
        /// Handles notifications when an agent at an asset has been pinged.
        /// </summary>
        /// <param name="asset">The asset to which the device belongs.</param>
        protected override void OnSinglePingCompleted(IAsset asset)
        {
            // Progress advances once for every pinged address. When devices are collected, each
            // collected device adds one more step, so Current can go past Total.
            this.OperationProgress.TryInvoke(this, new OperationProgressEventArgs(this, "SnmpAssetPing", this.Total, this.IncrementProgress()));
        }

        /// <summary>
        /// Responds if a message is a aversion of Ricoh FirstDiscoverResponse.
        /// </summary>
        /// <param name="lastMessage">The lastMessage.</param>
        /// <param name="discoveryData">The discoveryData</param>
        /// <returns><b>True</b> if it is; otherwise <b>false</b>.</returns>
        private bool IsRicohFirstDiscoverResponse(ISnmpPingMessage lastMessage, ReportMessage discoveryData)
        {
            bool isFirstDiscoverResponse = false;
            if (discoveryData != null)
            {
                SecurityParameters parameters = discoveryData.Parameters;
                // Any non-empty engine id together with zero engine boots counts as a first
                // discovery response.
                if (!parameters.EngineId.IsNullOrEmpty() && parameters.EngineBoots == Integer32.Zero)
                {
                    isFirstDiscoverResponse = true;
                }
            }

            return isFirstDiscoverResponse;
        }

        /// <summary>
        /// Creates SNMP ping message or returns null if a ping should not be sent.
        /// </summary>
        /// <param name="asset">SNMP asset</param>
        /// <param name="lastMessage">The last SNMP ping message</param>
        /// <returns>The created SNMP ping message or null, if a ping should not be sent.</returns>
        protected internal override ISnmpPingMessage CreateSnmpPingMessage(IAsset asset, ISnmpPingMessage lastMessage)
        {
            ISnmpAssetAddress snmpAddress = asset.GetAddress<ISnmpAssetAddress>();
            // Assets without an SNMP address, or with one that has no endpoint, are never pinged.
            if (snmpAddress == null || !snmpAddress.TryGetEndPoint(out IPEndPoint endpoint))
            {
                return null;
            }

            int snmpRetries = this.assetManagementConfiguration.SnmpConfiguration.RequestRetries;

            var protocolConfigurations = this.SnmpProtocolConfigurations.Configurations.ToList();
            int protocolCount = protocolConfigurations.Count;
            // With no previous message, the asset starts at the first configuration with no
            // discovery attempts.
            int resendCount = lastMessage != null ? lastMessage.ResendCount : 0;

            // Now, propagate forward both V3 configurations and their results...
            ReportMessage discovery = lastMessage?.DiscoveryData;
            int v3DiscoveryCount = lastMessage != null ? lastMessage.V3DiscoveryCount : 0;
            if (discovery == null && v3DiscoveryCount >= snmpRetries)
            {
                // Skip v3 configurations to test, as we can't obtain a response without a response so don't waste time...
                for (; resendCount < protocolCount * snmpRetries && protocolConfigurations[resendCount % protocolCount].VersionCode == SnmpVersion.V3; resendCount++)
                {
                    // Don't need to do anything here, as we're just finding next resendCount...
                }
            }

            // The range is protocolCount times RequestRetries sends per asset. For example, 3
            // configurations with 2 retries allow resendCount values 0 to 5. Once the count
            // reaches that range, or the V3 skip above pushes it there, null ends pinging for this
            // asset.
            if (resendCount >= protocolCount * snmpRetries)
            {
                // Because of the above v3/discovery stuff, we may run out of protocols to test!
                return null;
            }

            // Cycling with the modulus tries every configuration once before any one of them is
            // retried. For example, resendCount 4 with 3 configurations picks index 1.
            int configIndex = resendCount % protocolCount;
            ISnmpProtocolConfiguration protocolConfiguration = protocolConfigurations[configIndex];

            // A V3 configuration with no discovery report yet must first send the discovery
            // message, because the get-next request needs the report's security parameters.
            bool doGetEngineBoots = protocolConfiguration.VersionCode == SnmpVersion.V3 && discovery == null;  // Do GetEngineBoots with an empty security parameter block...
            // This is true when the report carries an engine id but zero engine boots. That report
            // shape is handled as a first discovery response rather than usable security data.
            bool doingV3GetEngineBoots = protocolConfiguration.VersionCode == SnmpVersion.V3 && IsRicohFirstDiscoverResponse(lastMessage, discovery);  // No additional context provided...
            // If the previous message was already an engine boots probe and this slot would start
            // another, move on to the next configuration. Otherwise the same discovery step would
            // repeat without advancing resendCount.
            if (lastMessage != null && lastMessage.DoingV3GetEngineBoots && (doingV3GetEngineBoots || doGetEngineBoots))
            {
                resendCount++;
                // The extra increment can run past the send range, so the limit is checked again
                // before indexing.
                if (resendCount >= protocolCount * snmpRetries)
                {
                    return null;
                }

                configIndex = resendCount % protocolCount;
                protocolConfiguration = protocolConfigurations[configIndex];
                doGetEngineBoots = protocolConfiguration.VersionCode == SnmpVersion.V3 && discovery == null;  // Do GetEngineBoots, empty otherwise
                doingV3GetEngineBoots = protocolConfiguration.VersionCode == SnmpVersion.V3 && IsRicohFirstDiscoverResponse(lastMessage, discovery);
            }

            var message = doGetEngineBoots ? SnmpPing.CreateDiscoverMessage() : protocolConfiguration.CreateGetNextRequestMessage(endpoint, discovery, this.snmpAssetDataValueCollector.ToVariables());

            // Discovery sends do not use up a slot, so the same V3 configuration is tried again
            // once the report arrives. Only ordinary get-next sends advance resendCount.
            if (!(doGetEngineBoots || doingV3GetEngineBoots))
            {
                resendCount++;
            }

            return new SnmpAssetPingMessage
            {
                Asset = asset,
                AssetAddress = snmpAddress,
                ResendAt = Environment.TickCount + this.assetManagementConfiguration.SnmpConfiguration.RequestTimeout,
                ResendCount = resendCount,
                DiscoveryData = discovery,
                Message = message,
                ConfigurationName = protocolConfiguration?.Name,
                V3DiscoveryCount = v3DiscoveryCount + (doGetEngineBoots ? 1 : 0), // We can only add since we clear resendCount when receiving new information
                DoingV3GetEngineBoots = doingV3GetEngineBoots // Marks a pending GetEngineBoots for any subsequent response (this reduces v3DiscoveryCounts, which only increments once per address)
            };
        }

        /// <summary>
        /// Interprets a boolean value as a control option.
        /// </summary>
        /// <param name="runCollectionAfterDiscovery">When true, discovery is allowed to complete before starting collection.</param>
        /// <returns>The control option.</returns>
        public static SnmpPingControlOption RunCollectionAfterDiscoveryToControlOption(bool runCollectionAfterDiscovery)
        {
            return runCollectionAfterDiscovery ? SnmpPingControlOption.CollectionAfterPing : SnmpPingControlOption.ConcurrentCollection;
        }
    }
}
