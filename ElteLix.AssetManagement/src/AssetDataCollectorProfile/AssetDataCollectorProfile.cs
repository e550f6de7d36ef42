using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.AssetDataCollectorProfile {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class AssetDataCollectorProfile : Asset.IAssetDataCollector, Asset.IAssetDataCollectorProfile, Asset.IAssetDataCollectedEvent, Library.IOperationEvents, Library.IOperationStartedEvent, Library.IOperationErrorEvent, Library.IOperationCompletedEvent, Library.IOperationProgressEvent, Library.IOperationCancelledEvent, System.ICloneable, Interfaces.IXmlDocumentation {

        private object typeObject;

        private string commentField;

        private AssetDataCollector[] assetDataCollectorsField;

        private string nameField;

        private string versionField;

        private string typenameField;
        string ElteLix.AssetManagement.Asset.IAssetDataCollector.Name => name;

        Asset.IMutableAssetData ElteLix.AssetManagement.Asset.IAssetDataCollector.Collect(global::ElteLix.AssetManagement.Asset.IAsset asset, global::ElteLix.AssetManagement.Asset.IAssetData assetData, Configuration.IAssetManagementConfiguration configuration) {
            if (string.IsNullOrEmpty(typename)) {
                var xmldata = new Asset.AssetData();
                foreach (var item in ((Asset.IAssetDataCollectorProfile)this).Collectors) {
                    xmldata.Merge(item.Collect(asset, assetData, configuration));
                }
                return xmldata;
            }
            LoadAndCreateInstanceType();
            return typeObject.As<Asset.IAssetDataCollector>().IfNotNull(assetDataCollector =>
                assetDataCollector.Collect(asset, assetData, configuration)
            );
        }

        string Asset.IAssetDataCollectorProfile.Name => name;

        Version Asset.IAssetDataCollectorProfile.Version
            => string.IsNullOrEmpty(version) ? new Version(1, 0) : new Version(version);

        IEnumerable<Asset.IAssetDataCollector> Asset.IAssetDataCollectorProfile.Collectors
            => AssetDataCollectors?.OfType<Asset.IAssetDataCollector>() ?? Enumerable.Empty<Asset.IAssetDataCollector>();

        Asset.IAssetData Asset.IAssetDataCollectorProfile.Collect(string networkAddress, Configuration.IAssetManagementConfiguration configuration, CancellationTokenSource cancellationTokenSource) {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty(nameof(networkAddress), networkAddress);

            return ((Asset.IAssetDataCollectorProfile)this).Collect(new Asset.AssetProvider(new Asset.IAsset[]{ new Asset.Asset(networkAddress) }), configuration, cancellationTokenSource);
        }

        Asset.IAssetData Asset.IAssetDataCollectorProfile.Collect(Asset.IAsset asset, Configuration.IAssetManagementConfiguration configuration, CancellationTokenSource cancellationTokenSource) {
            ArgumentValidator.ValidateArgumentNotNull(nameof(asset), asset);

            return ((Asset.IAssetDataCollectorProfile)this).Collect(new Asset.AssetProvider(new Asset.IAsset[] { asset }), configuration, cancellationTokenSource);
        }

        Asset.IAssetData Asset.IAssetDataCollectorProfile.Collect(Asset.IAssetProvider assetProvider, Configuration.IAssetManagementConfiguration configuration, CancellationTokenSource cancellationTokenSource) {
            ArgumentValidator.ValidateArgumentNotNull(nameof(assetProvider), assetProvider);

            configuration = configuration ?? Configuration.AssetManagementConfiguration.Default;
            if (configuration.Instrumentation == null) {
                configuration.Instrumentation = new Library.Instrumentation.InstrumentationHandler(Library.Instrumentation.SnmpPerformance.Instance, ((Asset.IAssetDataCollectorProfile)this).Name);
            }
            configuration.Instrumentation.Report("Started");
            Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Executing profile '{0}' with version '{1}'.", ((Asset.IAssetDataCollectorProfile)this).Name, ((Asset.IAssetDataCollectorProfile)this).Version);
            Library.Logging.Logger.LogVerbose("[AssetDataCollectorProfile] (Collect) Using configuration: ConcurrencyLimit = {0}, DisableHostnameLookup = {1}, DefaultCommunity = '{2}', DefaultPort = {3}, RequestTimeout = {4}ms, RequestRetries = {5}.", configuration.CollectionSettings.ConcurrencyLimit, configuration.CollectionSettings.DisableHostnameLookup, configuration.SnmpConfiguration.DefaultCommunity, configuration.SnmpConfiguration.DefaultPort, configuration.SnmpConfiguration.RequestTimeout, configuration.SnmpConfiguration.RequestRetries);
            if (configuration.CollectionSettings.GlobalVariables != null && configuration.CollectionSettings.GlobalVariables.Count() > 0) {
                Library.Logging.Logger.LogVerbose("[AssetDataCollectorProfile] (Collect) Profile global variables:");
                configuration.CollectionSettings.GlobalVariables.ForEach(kvp => Library.Logging.Logger.LogVerbose("[AssetDataCollectorProfile]    {0} = '{1}'", kvp.Key, kvp.Value));
            }
            try {
                if (string.IsNullOrEmpty(typename)) {
                    int numOfAssets = assetProvider.Count();
                    if (numOfAssets == 1) {
                        var asset = assetProvider.FirstOrDefault();
                        OperationStarted.TryInvoke(this, new Library.OperationStartedEventArgs(this, "AssetCollectionProvider"));
                        try {
                            Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Single : Collect asset data from '{0}'", asset.ToString());
                            var assetData = ExecuteAssetDataCollectors(asset, configuration, cancellationTokenSource);
                            AssetDataCollected.TryInvoke(this, new Asset.AssetDataCollectedEventArgs(asset, assetData));
                            Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Single : Successfully collected asset data from '{0}'", asset.ToString());
                            OperationCompleted.TryInvoke(this, new Library.OperationCompletedEventArgs(this, "AssetCollectionProvider"));
                            return assetData;
                        } catch (ContinuationCompleteException cce) {
                            Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Single : Collection from asset '{0}' completed by Continuation Test. {1}", cce.Asset.ToString(), cce.Message);
                            AssetDataCollected.TryInvoke(this, new Asset.AssetDataCollectedEventArgs(cce.Asset, cce.AssetData));
                            OperationCompleted.TryInvoke(this, new Library.OperationCompletedEventArgs(this, "AssetCollectionProvider"));
                            return cce.AssetData;
                        } catch (ContinuationTerminationException cte) {
                            Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Single : Collection from asset '{0}' terminated by Continuation Test. {1}", asset.ToString(), cte.Message);
                            OperationCancelled.TryInvoke(this, new Library.OperationCancelledEventArgs(this, "AssetCollectionProvider"));
                            throw;
                        } catch (System.OperationCanceledException) {
                            Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Single : Collection from asset '{0}' cancelled.", asset.ToString());
                            OperationCancelled.TryInvoke(this, new Library.OperationCancelledEventArgs(this, "AssetCollectionProvider"));
                            throw;
                        } catch (System.TimeoutException wte) {
                            Library.Logging.Logger.LogError("[AssetDataCollectorProfile] (Collect) Single : Collection from asset '{0}' timed out.", asset.ToString());
                            OperationError.TryInvoke(this, new Library.OperationErrorEventArgs(this, "AssetCollectionProvider", wte));
                            throw;
                        } catch (Exception ex) {
                            Library.Logging.Logger.LogError(ex, "[AssetDataCollectorProfile] (Collect) Single : Failed to collect asset data from '{0}'", asset.ToString());
                            OperationError.TryInvoke(this, new Library.OperationErrorEventArgs(this, "AssetCollectionProvider", ex));
                            throw;
                        }
                    } else if (numOfAssets >= 1) {
                        int assetDataCollectorLimit = configuration.CollectionSettings.ConcurrencyLimit;
                        using (var assetDataCollectorLimiter = new Semaphore(assetDataCollectorLimit, assetDataCollectorLimit)) {
                            int totalAssets = assetProvider.Count();
                            long current = 0;
                            long assetDataCollectorInstance = 0;
                            long activeAssetDataCollectorInstances = 0;
                            var assetEnumerator = assetProvider.GetEnumerator();
                            bool cancellationRequested = false;

                            Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Limit: {0}  Assets: {1}", assetDataCollectorLimit, totalAssets);
                            OperationStarted.TryInvoke(this, new Library.OperationStartedEventArgs(this, "AssetCollectionProvider"));
                            var waitHandles = new WaitHandle[] { assetDataCollectorLimiter };
                            if (cancellationTokenSource != null)
                                waitHandles = waitHandles.Union(new[] { cancellationTokenSource.Token.WaitHandle }).ToArray();
                            while (!cancellationRequested) {
                                switch (WaitHandle.WaitAny(waitHandles)) {
                                    case 0:
                                        if (assetEnumerator.MoveNext()) {
                                            var asset = assetEnumerator.Current;
                                            long assetDataCollectorInstanceNumber = Interlocked.Increment(ref assetDataCollectorInstance);
                                            long assetDataCollectorActiveInstanceNumber = Interlocked.Increment(ref activeAssetDataCollectorInstances);
                                            Task.Factory.StartNew(() => {
                                                Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Instance {0} ({1} active) : Collect asset data from '{2}'", assetDataCollectorInstanceNumber, assetDataCollectorActiveInstanceNumber, asset.ToString());
                                                Asset.IAssetData assetData = null;
                                                try {
                                                    assetData = ExecuteAssetDataCollectors(asset, configuration, cancellationTokenSource);
                                                    AssetDataCollected.TryInvoke(this, new Asset.AssetDataCollectedEventArgs(asset, assetData));
                                                    Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Instance {0} ({1} active) : Successfully collected asset data from '{2}'", assetDataCollectorInstanceNumber, assetDataCollectorActiveInstanceNumber, asset.ToString());
                                                } catch (ContinuationCompleteException cce) {
                                                    Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Instance {0} ({1} active) : Collection from asset '{2}' completed by Continuation Test. {3}", assetDataCollectorInstanceNumber, assetDataCollectorActiveInstanceNumber, cce.Asset.ToString(), cce.Message);
                                                    AssetDataCollected.TryInvoke(this, new Asset.AssetDataCollectedEventArgs(cce.Asset, cce.AssetData));
                                                } catch (ContinuationTerminationException cte) {
                                                    Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Instance {0} ({1} active) : Collection from asset '{2}' terminate by Continuation Test. {3}", assetDataCollectorInstanceNumber, assetDataCollectorActiveInstanceNumber, asset.ToString(), cte.Message);
                                                } catch (OperationCanceledException) {
                                                    Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Instance {0} ({1} active) : Collection from asset '{2}' cancelled.", assetDataCollectorInstanceNumber, assetDataCollectorActiveInstanceNumber, asset.ToString());
                                                } catch (System.TimeoutException) {
                                                    Library.Logging.Logger.LogError("[AssetDataCollectorProfile] (Collect) Instance {0} ({1} active) : Collection from asset '{2}' timed out.", assetDataCollectorInstanceNumber, assetDataCollectorActiveInstanceNumber, asset.ToString());
                                                } finally {
                                                    Interlocked.Decrement(ref activeAssetDataCollectorInstances);
                                                    assetDataCollectorLimiter.Release();
                                                    OperationProgress.TryInvoke(this, new Library.OperationProgressEventArgs(totalAssets, Convert.ToInt32(Interlocked.Increment(ref current))));
                                                }

                                            }).LogExceptions("[AssetDataCollectorProfile] (Collect) Instance {0} ({1} active) : Failed to collect asset data from '{2}'.", assetDataCollectorInstanceNumber, assetDataCollectorActiveInstanceNumber, asset.ToString());
                                        } else {
                                            assetDataCollectorLimiter.Release();
                                            cancellationRequested = true;
                                        }
                                        break;
                                    case 1: // Cancellation
                                        Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Cancellation of asset collections has been requested");
                                        cancellationRequested = true;
                                        break;
                                    case WaitHandle.WaitTimeout:
                                        break;
                                }
                            }
                            Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Waiting for all {0} instances to finish.", assetDataCollectorLimit);
                            Enumerable.Range(0, assetDataCollectorLimit).ForEach(i => assetDataCollectorLimiter.WaitOne(60000));
                        }
                        if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested) {
                            OperationCancelled.TryInvoke(this, new Library.OperationCancelledEventArgs(this, "AssetCollectionProvider"));
                            return Asset.AssetData.Empty;
                        } else {
                            OperationCompleted.TryInvoke(this, new Library.OperationCompletedEventArgs(this, "AssetCollectionProvider"));
                            return Asset.AssetData.Empty;
                        }
                    }
                } else {
                    LoadAndCreateInstanceType();
                    return typeObject.As<Asset.IAssetDataCollectorProfile>().IfNotNull(assetDataCollectorProfile => {
                        void assetDataCollected(object sender, Asset.AssetDataCollectedEventArgs e) => this.AssetDataCollected.TryInvoke(this, e);
                        void operationStarted(object sender, Library.OperationStartedEventArgs e) => OperationStarted.TryInvoke(this, e);
                        void operationError(object sender, Library.OperationErrorEventArgs e) => OperationError.TryInvoke(this, e);
                        void operationCompleted(object sender, Library.OperationCompletedEventArgs e) => OperationCompleted.TryInvoke(this, e);
                        void operationProgress(object sender, Library.OperationProgressEventArgs e) => OperationProgress.TryInvoke(this, e);
                        void opeartionCancelled(object sender, Library.OperationCancelledEventArgs e) => OperationCancelled.TryInvoke(this, e);
                        Asset.IMutableAssetData returnAssetData = new Asset.AssetData();
                        try {
                            assetDataCollectorProfile.AssetDataCollected += assetDataCollected;
                            assetDataCollectorProfile.OperationStarted += operationStarted;
                            assetDataCollectorProfile.OperationError += operationError;
                            assetDataCollectorProfile.OperationCompleted += operationCompleted;
                            assetDataCollectorProfile.OperationProgress += operationProgress;
                            assetDataCollectorProfile.OperationCancelled += opeartionCancelled;
                            Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Custom profile '{0}' execution", name);
                            AddGlobalVariablesToAssetData(configuration.CollectionSettings, returnAssetData);
                            returnAssetData.Merge(assetDataCollectorProfile.Collect(assetProvider, configuration, cancellationTokenSource));
                            Library.Logging.Logger.Log("[AssetDataCollectorProfile] (Collect) Successfully : Custom profile '{0}' executed", name);
                        } catch (Exception ex) {
                            Library.Logging.Logger.LogError(ex, "[AssetDataCollectorProfile] (Collect) Failed: Custom profile '{0}' execution", name);
                            OperationError.TryInvoke(this, new Library.OperationErrorEventArgs(this, "AssetCollectionProvider", ex));
                        } finally {
                            assetDataCollectorProfile.AssetDataCollected -= assetDataCollected;
                            assetDataCollectorProfile.OperationStarted -= operationStarted;
                            assetDataCollectorProfile.OperationError -= operationError;
                            assetDataCollectorProfile.OperationCompleted -= operationCompleted;
                            assetDataCollectorProfile.OperationProgress -= operationProgress;
                            assetDataCollectorProfile.OperationCancelled -= opeartionCancelled;
                        }
                        return returnAssetData;
                    }) ?? Asset.AssetData.Empty;
                }
                return Asset.AssetData.Empty;
            } finally {
                configuration.Instrumentation.Report("Finished");
                Library.Logging.Logger.LogVerbose("[AssetDataCollectorProfile] (Collect) Finished collecting {0} device(s)", assetProvider.Count());
                Library.Logging.Logger.LogVerbose(configuration.Instrumentation.Summary);
            }
        }

        public event EventHandler<Asset.AssetDataCollectedEventArgs> AssetDataCollected;
        public event EventHandler<Library.OperationStartedEventArgs> OperationStarted;
        public event EventHandler<Library.OperationErrorEventArgs> OperationError;
        public event EventHandler<Library.OperationCompletedEventArgs> OperationCompleted;
        public event EventHandler<Library.OperationProgressEventArgs> OperationProgress;
        public event EventHandler<Library.OperationCancelledEventArgs> OperationCancelled;

        [XmlArrayItem("AssetDataCollector", IsNullable=false)]
        public AssetDataCollector[] AssetDataCollectors {
            get {
                return this.assetDataCollectorsField;
            }
            set {
                this.assetDataCollectorsField = value;
            }
        }

        [XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }

        [XmlAttributeAttribute()]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }

        [XmlAttributeAttribute()]
        public string typename {
            get {
                return this.typenameField;
            }
            set {
                this.typenameField = value;
            }
        }
        private class DefaultAssetDataCollectorProfile : Asset.IAssetDataCollector, Asset.IAssetDataCollectorProfile, Asset.IAssetDataCollectedEvent, Library.IOperationEvents, Library.IOperationStartedEvent, Library.IOperationErrorEvent, Library.IOperationCompletedEvent, Library.IOperationProgressEvent, Library.IOperationCancelledEvent, System.ICloneable {
            public static readonly DefaultAssetDataCollectorProfile Instance = new DefaultAssetDataCollectorProfile();

            string Asset.IAssetDataCollector.Name => "Default Asset Data Collector Profile";

            Asset.IMutableAssetData Asset.IAssetDataCollector.Collect(global::ElteLix.AssetManagement.Asset.IAsset asset, global::ElteLix.AssetManagement.Asset.IAssetData assetData, Configuration.IAssetManagementConfiguration configuration)
                    => Asset.AssetData.Empty;

            string Asset.IAssetDataCollectorProfile.Name => "Default Asset Data Collector Profile";

            System.Version Asset.IAssetDataCollectorProfile.Version => new Version(1, 0);

            IEnumerable<Asset.IAssetDataCollector> Asset.IAssetDataCollectorProfile.Collectors => Enumerable.Empty<Asset.IAssetDataCollector>();

            Asset.IAssetData Asset.IAssetDataCollectorProfile.Collect(string networkAddress, Configuration.IAssetManagementConfiguration config, CancellationTokenSource cancellationTokenSource) => Asset.AssetData.Empty;

            Asset.IAssetData Asset.IAssetDataCollectorProfile.Collect(global::ElteLix.AssetManagement.Asset.IAsset asset, Configuration.IAssetManagementConfiguration config, CancellationTokenSource cancellationTokenSource) => Asset.AssetData.Empty;

            Asset.IAssetData Asset.IAssetDataCollectorProfile.Collect(Asset.IAssetProvider assetProvider, Configuration.IAssetManagementConfiguration config, CancellationTokenSource cancellationTokenSource) => Asset.AssetData.Empty;

            public event EventHandler<Asset.AssetDataCollectedEventArgs> AssetDataCollected;
            public event EventHandler<Library.OperationStartedEventArgs> OperationStarted;
            public event EventHandler<Library.OperationErrorEventArgs> OperationError;
            public event EventHandler<Library.OperationCompletedEventArgs> OperationCompleted;
            public event EventHandler<Library.OperationProgressEventArgs> OperationProgress;
            public event EventHandler<Library.OperationCancelledEventArgs> OperationCancelled;

            object ICloneable.Clone() => this.MemberwiseClone();
        }
        public string Comment {
            get {
                return this.commentField;
            }
            set {
                this.commentField = value;
            }
        }
        private readonly object syncObject = new object();

        object ICloneable.Clone() => this.MemberwiseClone();

        private void AddGlobalVariablesToAssetData(Configuration.ICollectionSettings settings, Asset.IMutableAssetData assetData) {
            assetData["ProfileName"] = ((Asset.IAssetDataCollectorProfile)this).Name;
            assetData["ErrorsEncountered"] = false;
            if (!assetData.HasValueFor("$ApplyModelFilters"))
                assetData["$ApplyModelFilters"] = true;
            if (!assetData.HasValueFor("$ApplyPrinterStatusFilter"))
                assetData["$ApplyPrinterStatusFilter"] = true;
            if (!assetData.HasValueFor("$Discovered"))
                assetData["$Discovered"] = false;
            if (!assetData.HasValueFor("$FilterOnErrorsEncountered"))
                assetData["$FilterOnErrorsEncountered"] = false;
            if (!assetData.HasValueFor("$DisableHostnameLookup"))
                assetData["$DisableHostnameLookup"] = false;
            if (settings != null) {
                assetData["$DisableHostnameLookup"] = settings.DisableHostnameLookup;
                if (settings.GlobalVariables != null) {
                   assetData.Merge(settings.GlobalVariables);
                }
            }
        }

        private void LoadAndCreateInstanceType() {
            lock (syncObject) {
                if (typeObject == null) {
                    try {
                        typeObject = Activator.CreateInstance(Type.GetType(typename)) ?? DefaultAssetDataCollectorProfile.Instance;
                    } catch (Exception ex) {
                        Library.Logging.Logger.LogError(ex, "[AssetDataCollectorProfile] (LoadAndCreateInstanceType) '{0}'; Failed to load custom type '{1}', the default asset data collector profile will be used. (Collects no data)", name, typename);
                        typeObject = DefaultAssetDataCollectorProfile.Instance;
                    }
                }
            }
        }

        private static void AssignIPAddressIfRequired(Asset.IAsset asset, Asset.IMutableAssetData assetData) {
            if (!assetData.HasValueFor("Asset.IPAddress") && !System.Net.IPAddress.None.Equals(asset.IPAddress) && asset.IPAddress != null) {
                assetData["Asset.IPAddress"] = asset.IPAddress.WithoutScopeId();
            }
        }

        private static void EnforceSnmpDataPresent(Asset.IAssetData assetData) {
            if (assetData.GetValueOrDefault<bool>("$SnmpDataRequested") && !assetData.GetValueOrDefault<bool>("$SnmpDataReceived")) {
                throw new ContinuationTerminationException("SNMP data was requested during collection but no responses were received.");
            }
        }

        private static void EnforceFilterOnErrorsEncountered(Asset.IAssetData assetData) {
            if (assetData.GetValueOrDefault<bool>("$FilterOnErrorsEncountered") && assetData.GetValueOrDefault<bool>("ErrorsEncountered")) {
                throw new ContinuationTerminationException("Errors were encountered during collection and filtering is enabled for this condition.");
            }
        }

        private Asset.IAssetData ExecuteAssetDataCollectors(Asset.IAsset asset, Configuration.IAssetManagementConfiguration configuration, CancellationTokenSource cancellationTokenSource) {
            if (asset == null)
                return Asset.AssetData.Empty;
            if (configuration == null)
                return Asset.AssetData.Empty;
            var assetDataCollectors = ((Asset.IAssetDataCollectorProfile)this).Collectors;
            var assetData = new Asset.AssetData(asset.Data);
            AddGlobalVariablesToAssetData(configuration.CollectionSettings, assetData);
            if (!assetData.HasValueFor("Asset.ReadTime")) {
                assetData["Asset.ReadTime"] = System.DateTime.UtcNow;
            }
            if (!assetData.HasValueFor("Asset.Hostname") && !string.IsNullOrEmpty(asset.Hostname)) {
                assetData["Asset.Hostname"] = asset.Hostname;
            }
            AssignIPAddressIfRequired(asset, assetData);
            assetDataCollectors.ForEach(collector => {
                if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested) {
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();
                }
                assetData.Merge(asset.Collect(collector, assetData, configuration));
            });
            ((Asset.IAssetAddressing)asset).GetAddress<Asset.ISnmpAssetAddress>().IfNotNull(snmpAddress => {
                snmpAddress.AddTo(assetData);
            });
            AssignIPAddressIfRequired(asset, assetData);
            EnforceSnmpDataPresent(assetData);
            EnforceFilterOnErrorsEncountered(assetData);
            if (!Configuration.AssetManagementConfiguration.IncludeTemporaryData) {
                assetData.Keys.Where(key => key.StartsWith("$")).ForEach(key => assetData.Remove(key));
            }
            return assetData;
        }

        XElement Interfaces.IXmlDocumentation.XmlDocumentation {
            get {
                if (string.IsNullOrEmpty(typename)) {
                    return XmlDocumentationExtensions.XmlDocumentationElement("AssetDataCollectorProfile")
                                    .XmlDocumentationAdd(new XElement("Name", name))
                                    .XmlDocumentationAdd(new XElement("Version", version))
                                    .XmlDocumentationAdd(this.AssetDataCollectors.XmlDocumentation())
                                    .XmlDocumentationAdd(string.IsNullOrEmpty(Comment) ? null : new XElement("Comment", Comment));
                } else {
                    return XmlDocumentationExtensions.XmlDocumentationElement("AssetDataCollectorProfile")
                                    .XmlDocumentationAdd(new XElement("Name", name))
                                    .XmlDocumentationAdd(new XElement("Version", version))
                                    .XmlDocumentationAdd(new XElement("Description", string.Format("Custom collector implementation'{0}'", typename)));
                }
            }
        }
    }
}
