/*
 * Adapts the agent's SNMP settings to the asset-management interfaces. A single instance serves as
 * the configuration, the collection settings and the SNMP configuration, returning itself from
 * CollectionSettings and SnmpConfiguration. The constructor snapshots the settings once: one v1
 * protocol entry per configured community, followed by a copy of each v3 entry from
 * SnmpConfigurationsManager, plus port, retries, timeout and the enabled flag. The remaining
 * members return fixed values.
 */
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.Instrumentation;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.PrintAgent.Contracts;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.PrintAgent.Interop
{
    internal sealed class PrintAgentSnmpConfiguration : IAssetManagementConfiguration, ICollectionSettings, ISnmpConfiguration
    {
        private bool isEnabled;
        private IEnumerable<string> communities;
        private int port;
        private IInstrumentation instrumentation;
        private AssetData globalVariables;
        private int requestRetries;
        private int requestTimeout;
        private readonly ISnmpProtocolConfigurations protocolConfigurations;

        public PrintAgentSnmpConfiguration()
        {
            AgentSettings.Snmp snmpSettingObject = SettingsManager.Instance.Settings.SNMP;

            // A null community list yields no v1 entries, while Commnities below keeps the raw
            // null.
            var v1 = (snmpSettingObject.Communities ?? new string[0]).Select(x => new SnmpV1Configuration(x));
            var v3 = SnmpConfigurationsManager.Instance.SnmpV3ConfigurationList.Select(x => ToSnmpProtocolConfiguration(x));

            // ToList runs both lazy queries now, so v3 entries added to the manager later are not
            // seen; v1 entries come before v3 in the list.
            var protocols = v1.Concat(v3).ToList();

            Enabled = snmpSettingObject.Enabled;
            Port = snmpSettingObject.Port;
            Commnities = snmpSettingObject.Communities;
            RequestRetries = snmpSettingObject.Retries;
            RequestTimeout = snmpSettingObject.TimeoutInMilliseconds;
            protocolConfigurations = new SnmpProtocolConfigurations(protocols);

            globalVariables = new AssetData();
            // The only global variable set: "$ApplyModelFilters" is false.
            globalVariables.AddValue("$ApplyModelFilters", false);
        }

        /// <summary>
        /// Builds a new SnmpV3Configuration from the listed fields instead of returning the
        /// manager's instance, so the protocol list holds its own objects; any field not listed
        /// keeps its default.
        /// </summary>
        private static ISnmpProtocolConfiguration ToSnmpProtocolConfiguration(SnmpV3Configuration v3)
        {
            return new SnmpV3Configuration
            {
                UserName = v3.UserName,
                AuthenticationPassword = v3.AuthenticationPassword,
                AuthenticationProtocol = v3.AuthenticationProtocol,
                PrivacyPassword = v3.PrivacyPassword,
                PrivacyProtocol = v3.PrivacyProtocol,
                Port = v3.Port,
                TimeoutInMilliseconds = v3.TimeoutInMilliseconds,
                Retries = v3.Retries
            };
        }

        public IEnumerable<string> Commnities
        {
            get
            {
                return communities;
            }
            private set
            {
                communities = value;
            }
        }

        public ICollectionSettings CollectionSettings
        {
            get
            {
                return this;
            }
        }

        public int Port
        {
            get
            {
                return port;
            }
            private set
            {
                port = value;
            }
        }

        /// <summary>
        /// The only property settable from outside; it stays null until assigned.
        /// </summary>
        public IInstrumentation Instrumentation
        {
            get
            {
                return instrumentation;
            }
            set
            {
                instrumentation = value;
            }
        }

        public ISnmpConfiguration SnmpConfiguration
        {
            get { return this; }
        }

        public int ConcurrencyLimit
        {
            // Fixed at 60 regardless of settings.
            get { return 60; }
        }

        public bool DisableHostnameLookup
        {
            get { return false; }
        }

        public IAssetData GlobalVariables
        {
            get
            {
                return globalVariables;
            }
        }

        public string DefaultCommunity
        {
            // Used when no community is otherwise given; "public" is SNMP's customary read
            // community.
            get { return "public"; }
        }

        public int DefaultPort
        {
            // 161 is the standard SNMP agent port.
            get { return 161; }
        }

        public int PingRequestDelay
        {
            get { return 0; }
        }

        public int RequestRetries
        {
            get
            {
                return requestRetries;
            }
            private set
            {
                requestRetries = value;
            }
        }

        /// <summary>
        /// Milliseconds, copied from the settings' TimeoutInMilliseconds; GetInformationSnmp passes
        /// it to each device query.
        /// </summary>
        public int RequestTimeout
        {
            get
            {
                return requestTimeout;
            }
            private set
            {
                requestTimeout = value;
            }
        }

        public bool Enabled
        {
            get
            {
                return isEnabled;
            }
            private set
            {
                isEnabled = value;
            }
        }

        public ISnmpProtocolConfigurations ProtocolConfigurations => protocolConfigurations;
    }
}
