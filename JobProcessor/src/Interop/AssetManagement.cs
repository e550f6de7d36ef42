/*
 * Collects SNMP data for a network device through the asset-management library and maps it to the
 * agent's Snmp contract. InitializeSettings does one-time setup per process, connecting the
 * library's logger and data directory, and GetInformationSnmp calls it on first use. Results are
 * kept in the shared memory cache, keyed by address; so are exceptions, so repeated lookups
 * neither query again nor retry a failing device until the entry expires.
 * PrintAgentSnmpConfiguration takes its values from agent settings and the SNMP v3 list when it is
 * constructed. KeyValueBag carries the collected values back to callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.Snmp;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;
using AgentSettings = ElteLix.PrintAgent.Contracts.AgentSettings;
using Logger = ElteLix.PrintAgent.Logging.Logger;

namespace ElteLix.PrintAgent.Interop
{
    public class AssetManagement : IAssetManagement
    {
        /// <summary>
        /// 0 until setup has run, then 1; it is an int so Interlocked can swap it atomically.
        /// </summary>
        private static int Initialized;

        private IAssetDataCollectorProfile assetDataCollectorProfile;

        private PrintAgentSnmpConfiguration configuration;

        public static bool InitializeSettings()
        {
            // Only the caller that changes 0 to 1 does the setup and gets true; concurrent and
            // later callers get false and skip it.
            if (Interlocked.CompareExchange(ref Initialized, 1, 0) == 0)
            {
                ElteLix.AssetManagement.Library.Logging.Logger.SetLogger(new AssetManagementLoggerAdapter());
                // Places the library's files in an AssetManagement folder under the agent's
                // application data path.
                AssetManagementConfiguration.ApplicationDataDirectory = Path.Combine(LocalConfig.Current.ApplicationDataPath, "AssetManagement");
                return true;
            }
            return false;
        }

        public AssetManagement()
        {
            // Settings are read here, so an instance keeps the Enabled, port, retry and timeout
            // values it saw when it was built.
            configuration = new PrintAgentSnmpConfiguration();
            // A null profile is not rejected here; GetInformationSnmp throws when it finds one.
            assetDataCollectorProfile = AssetDataCollectorProfileFactory.Factory.Profile("GarnoDor");
        }

        public MemCache.Policy CachePolicy
        {
            get
            {
                // A policy returned by GetPolicyFromRegistry for "Snmp" is used first; if that
                // returns null, entries use the one-hour policy. It is read on each cache add, so
                // a change applies to the next entry.
                return LocalConfig.Current.GetPolicyFromRegistry("Snmp") ?? MemCache.PolicyOneHour;
            }
        }

        public IKeyValueBag GetInformationSnmp(string networkAddress)
        {
            // Lazy setup; InitializeSettings itself makes sure the work runs only once, even if
            // callers race here.
            if (AssetManagement.Initialized == 0)
            {
                AssetManagement.InitializeSettings();
            }

            if (assetDataCollectorProfile == null)
            {
                throw new Exception("GarnoDor profile not loaded");
            }

            // When SNMP is disabled the result is null, not an empty bag, and nothing is cached.
            if (!this.configuration.Enabled)
            {
                return null;
            }

            // One cache entry per address text, formed as "Snmp:" followed by the address, so two
            // spellings of the same device get separate entries.
            string key = "Snmp:" + networkAddress;

            object cachedInfo = MemCache.Default[key];

            if (cachedInfo is IKeyValueBag)
            {
                Logger.LogVerbose("[AssetManagement.GetInformationSnmp] Return cached Snmp information for '{0}'", networkAddress);
                return (IKeyValueBag)cachedInfo;
            }

            if (cachedInfo is Exception)
            {
                Logger.LogVerbose("[AssetManagement.GetInformationSnmp] Throw cached Snmp exception for '{0}'", networkAddress);
                // A failure cached earlier is thrown again, so callers get the same error without
                // a new query until the entry expires.
                throw (Exception)cachedInfo;
            }


            // Uses the port from settings and the fixed "public" community from DefaultCommunity.
            SnmpAssetAddress snmpAssetAddress = new SnmpAssetAddress(networkAddress, configuration.Port, configuration.DefaultCommunity);

            try
            {
                Logger.Log("[AssetManagement.GetInformationSnmp] Start collecting Snmp from '{0}'...", networkAddress);
                Logger.Log("[AssetManagement.GetInformationSnmp] Snmp protocol configuration count: {0}.", this.configuration.SnmpConfiguration.ProtocolConfigurations.Configurations.Count());

                var asset = new ElteLix.AssetManagement.Asset.Asset(new IAssetAddress[] { snmpAssetAddress });

                IAssetData newAssetData = this.assetDataCollectorProfile.Collect(asset, configuration, null);

                KeyValueBag keyValueBag = new KeyValueBag();

                // Copies every collected pair into a new bag; if a key repeats, its last value
                // wins.
                foreach (var pair in newAssetData)
                {
                    keyValueBag[pair.Key] = pair.Value;
                }

                // Cached before returning, so the next call for this address is answered from the
                // cache.
                MemCache.Default.Add(key, keyValueBag, this.CachePolicy);
                Logger.Log("[AssetManagement.GetInformationSnmp] Done collecting Snmp from '{0}'.", networkAddress);
                return keyValueBag;
            }
            catch (Exception e)
            {
                // Caching the exception makes later calls fail at once instead of querying a
                // device that just failed; a bare throw keeps the original stack trace for this
                // caller.
                MemCache.Default.Add(key, e, this.CachePolicy);
                throw;
            }
        }

        public static Snmp TransformToSnmp(IKeyValueBag bag)
        {
            // A null bag gives null. A missing key gives a null member instead of an exception.
            // Diagnostics is always created, even when both of its values are null.
            if (bag == null)
            {
                return null;
            }
            Func<IKeyValueBag, string, string> toValue = (IKeyValueBag b, string k) => b.ContainsKey(k) ? b.GetValueAsString(k) : null;

            return new Snmp()
            {
                Make = toValue(bag, "Asset.Make"),
                Model = toValue(bag, "Asset.Model"),
                MacAddress = toValue(bag, "Asset.MacAddress"),
                SerialNumber = toValue(bag, "Asset.SerialNumber"),
                Location = toValue(bag, "Asset.Location"),
                Diagnostics = new SnmpDiagnostics()
                {
                    SysObjectID = toValue(bag, "SysObjectID"),
                    SystemManufacturer = toValue(bag, "SystemManufacturer")
                },
                SystemDescription = toValue(bag, "Asset.SystemDescription"),
                DeviceDescription = toValue(bag, "Asset.DeviceDescription")
            };
        }
    }

    /// <summary>
    /// Adapts agent SNMP settings to the library's configuration interfaces; CollectionSettings and
    /// SnmpConfiguration both return this same object.
    /// </summary>
    internal sealed class PrintAgentSnmpConfiguration : IAssetManagementConfiguration, ICollectionSettings, ISnmpConfiguration
    {
        private AssetData globalVariables;

        public PrintAgentSnmpConfiguration()
        {
            AgentSettings.Snmp snmp = SettingsManager.Instance.Settings.SNMP;

            // Each v1/v2 community becomes its own protocol configuration; with no communities
            // list, the sequence is empty rather than null.
            var toSnmpV1V2Protocol = snmp.Communities?.Select(x => SnmpProtocolConfiguration.GetConfigurationFromCommunity(x)) ?? new ISnmpProtocolConfiguration[0];

            var toSnmpV3Protocol = SnmpConfigurationsManager.Instance.SnmpV3ConfigurationList.Select(x => PrintAgentSnmpConfiguration.ToSnmpProtocolConfiguration(x));

            // v1/v2 entries come first and v3 entries follow; ToList runs both queries now, so the
            // list stays fixed for this instance.
            var protocolList = toSnmpV1V2Protocol.Concat(toSnmpV3Protocol).ToList();

            this.Enabled = snmp.Enabled;
            this.Port = snmp.Port;
            this.Commnities = snmp.Communities;
            this.RequestRetries = snmp.Retries;
            this.RequestTimeout = snmp.TimeoutInMilliseconds;
            this.ProtocolConfigurations = new SnmpProtocolConfigurations(protocolList);
            this.globalVariables = new AssetData();

            // Seeds the global variables handed to collection with $ApplyModelFilters set to
            // false.
            this.globalVariables.AddValue("$ApplyModelFilters", false);
        }

        private static ISnmpProtocolConfiguration ToSnmpProtocolConfiguration(SnmpV3Configuration v3)
        {
            // Copies each v3 setting, keyed by ConfigurationGuid, into the library's v3 type and
            // wraps it as a general protocol configuration.
            return new SnmpProtocolConfiguration(new V3SnmpProtocolConfiguration(v3.ConfigurationGuid, v3.ContextName, v3.Username, v3.AuthenticationProtocol, v3.AuthenticationPassword, v3.PrivacyProtocol, v3.PrivacyPassword));
        }

        public bool Enabled { get; private set; }

        public IEnumerable<string> Commnities { get; private set; }

        public int Port { get; private set; }

        public ICollectionSettings CollectionSettings
        {
            get
            {
                return this;
            }
        }

        public ElteLix.AssetManagement.Library.Instrumentation.IInstrumentation Instrumentation { get; set; }

        public ISnmpConfiguration SnmpConfiguration
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// This and the following values are fixed rather than read from settings.
        /// </summary>
        public int ConcurrencyLimit
        {
            get
            {
                return 10;
            }
        }

        public bool DisableHostnameLookup
        {
            get
            {
                return true;
            }
        }

        public IAssetData GlobalVariables
        {
            get
            {
                return this.globalVariables;
            }
        }

        public string DefaultCommunity
        {
            get
            {
                return "public";
            }
        }

        /// <summary>
        /// 161 is the standard SNMP port; requests use Port, which the constructor takes from
        /// settings.
        /// </summary>
        public int DefaultPort
        {
            get
            {
                return 161;
            }
        }

        public int PingRequestDelay
        {
            get
            {
                return 20;
            }
        }

        public int RequestRetries
        {
            get;
            private set;
        }

        public int RequestTimeout
        {
            get;
            private set;
        }

        public ISnmpProtocolConfigurations ProtocolConfigurations { get; }
    }

    /// <summary>
    /// Dictionary-backed bag with case-sensitive keys. The indexer throws KeyNotFoundException for
    /// a missing key, so GetValue and GetValueAsString need a ContainsKey check first.
    /// </summary>
    internal class KeyValueBag : IKeyValueBag, IMachineIdProvider
    {
        private Dictionary<string, object> dictionary = new Dictionary<string, object>();

        public object this[string propertyName] { get { return dictionary[propertyName]; } set { dictionary[propertyName] = value; } }

        public string[] GetKeys()
        {
            return dictionary.Keys.ToArray();
        }

        public bool ContainsKey(string key)
        {
            return dictionary.ContainsKey(key);
        }

        public object GetValue(string key)
        {
            return this[key];
        }

        public string GetValueAsString(string key)
        {
            // The invariant culture keeps numbers and dates formatted the same on every machine; a
            // null value becomes an empty string.
            return Convert.ToString(this[key], CultureInfo.InvariantCulture);
        }

        public void SetStringValue(string key, string value)
        {
            this[key] = value;
        }

        public const string MachineIdAndTypeKey = "MachineIdAndType";
        public const string UseReceivedMachineIdAndTypeKey = "UseReceivedMachineIdAndType";

        public string ReceiveMachineIdAndType()
        {
            // Returns null when the key is absent instead of throwing.
            return ContainsKey(MachineIdAndTypeKey) ? GetValueAsString(MachineIdAndTypeKey) : null;
        }

        public bool UseReceivedMachineIdAndType()
        {
            // True only when the key exists and its text equals "true" in any letter case; values
            // such as "1" or "yes" count as false.
            return ContainsKey(UseReceivedMachineIdAndTypeKey) && string.Equals(GetValueAsString(UseReceivedMachineIdAndTypeKey), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
