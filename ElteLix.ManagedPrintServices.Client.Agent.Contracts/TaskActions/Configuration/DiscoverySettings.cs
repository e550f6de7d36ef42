using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration
{
    [DataContract(Namespace = AgentDataContract.Namespace)]
    [KnownType(typeof(DiscoverySettings))]
    public class BaseSettings
    {
        /// <summary>
        /// How results are posted to the server; null keeps the agent's current setting.
        /// </summary>
        [DataMember]
        public ResultPostingSettings ResultPosting { get; set; }
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class ResultPostingSettings
    {
        [DataMember]
        public int BatchSize { get; set; }
    }

    /// <summary>
    /// How a device task scans: the collector profile, SNMP and collection settings.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class DiscoverySettings : BaseSettings
    {
        public DiscoverySettings()
        {
            this.Snmp = new DiscoverySnmpSettings();
        }

        /// <summary>
        /// Name of the collector profile to collect with; null uses the task's default profile.
        /// </summary>
        [DataMember]
        public string ProfileName { get; set; }

        [DataMember]
        public bool RunCollectionAfterDiscovery { get; set; } = true;

        [DataMember]
        public CollectionSettings Collection { get; set; }

        [DataMember]
        public DiscoverySnmpSettings Snmp { get; set; }
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class BaseSnmpSettings
    {
        [DataMember]
        public string DefaultCommunity { get; set; } = "public";

        [DataMember]
        public int DefaultPort { get; set; } = 161;
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class DiscoverySnmpSettings : BaseSnmpSettings
    {
        [DataMember]
        public IEnumerable<string> Communities { get; set; }

        /// <summary>
        /// Delay between pings in milliseconds.
        /// </summary>
        [DataMember]
        public int PingFrequency { get; set; }

        [DataMember]
        public int PingRequestDelay { get; set; }

        [DataMember]
        public int RequestRetries { get; set; } = 1;

        /// <summary>
        /// Request timeout in milliseconds.
        /// </summary>
        [DataMember]
        public int RequestTimeout { get; set; } = 3000;

        [DataMember]
        public IEnumerable<SnmpV3Configuration> SnmpV3ConfigurationList { get; set; }
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class BaseWebCrawlerSettings
    {
        [DataMember]
        public int Port { get; set; } = 80;

        /// <summary>
        /// Timeout in milliseconds.
        /// </summary>
        [DataMember]
        public int Timeout { get; set; } = 10000;
    }

    /// <summary>
    /// Collection limits; the asset-management <see cref="AssetManagement.Configuration.CollectionSettings"/>
    /// with settable values so it can travel in a task configuration (serialized by its public
    /// read/write properties, as its base is no data contract).
    /// </summary>
    public class CollectionSettings : AssetManagement.Configuration.CollectionSettings
    {
        public new int ConcurrencyLimit
        {
            get => base.ConcurrencyLimit;
            set => base.ConcurrencyLimit = value;
        }

        public new bool DisableHostnameLookup
        {
            get => base.DisableHostnameLookup;
            set => base.DisableHostnameLookup = value;
        }
    }
}
