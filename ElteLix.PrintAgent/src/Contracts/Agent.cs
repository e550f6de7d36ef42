using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel.Web;
using ElteLix.AssetManagement.Shared;

namespace ElteLix.PrintAgent.Contracts
{
    using Library;

    /// <summary>
    /// Represents a PrintAgent
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Agent : ILocalMachine
    {
        private string agentName;
        private string agentDomain;
        private string agentHostname;
        private string agentIpAddress;
        private string agentOs;
        private string agentVersion;
        private string deploymentType;
        private string deviceCollectionRulesVersion;
        private string jobTime;
        private string settingsUpdatedTime;

        // The old AgentType enum was a string so this data member needs to exist as a string even though the
        // new AgentType property has an enumeration type.  It must be marked as required for backward
        // compatibility with serialization.   Required since it was required in the old version of this object.
        [DataMember(IsRequired = true, Name = "AgentType")]
        private string agentType;

        private JalvitorEnvironment jalvitorEnvironment;
        private Component[] components;
        private bool securePullPrint;

        /// <summary>
        /// Every new agent report starts with schema "1.0" and status "OK" unless a caller changes
        /// them.
        /// </summary>
        public Agent()
        {
            SchemaVersion = "1.0";
            Status = "OK";
        }

        /// <summary>
        /// Version of the JSON schema to which the Agent data conforms
        /// </summary>
        [DataMember(IsRequired = true)]
        public string SchemaVersion { get; set; }

        /// <summary>
        /// Customer of the PrintAgent
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Customer { get; set; }

        /// <summary>
        /// Name of the PrintAgent
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Name
        {
            get => agentName;
            set => agentName = value;
        }

        /// <summary>
        /// Network domain of the PrintAgent machine
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Domain { get => agentDomain;
            set => agentDomain = value; }

        /// <summary>
        /// IP address of the PrintAgent machine
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string IPAddress { get => agentIpAddress;
            set => agentIpAddress = value; }

        /// <summary>
        /// Network hostname of the PrintAgent machine
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Hostname { get => agentHostname;
            set => agentHostname = value; }

        /// <summary>
        /// Operating system of the PrintAgent machine
        /// </summary>
        [DataMember(IsRequired = true)]
        public string OperatingSystem { get => agentOs;
            set => agentOs = value; }

        /// <summary>
        /// Version of the PrintAgent
        /// </summary>
        [DataMember(IsRequired = true)]
        public string AgentVersion { get => agentVersion;
            set => agentVersion = value; }

        /// <summary>
        /// Version of the device collection rules
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string DeviceCollectionRulesVersion { get => deviceCollectionRulesVersion;
            set => deviceCollectionRulesVersion = value; }

        /// <summary>
        /// Deployment Type of the PrintAgent(Local, Server, Backup, None)
        /// </summary>
        [DataMember(IsRequired = true)]
        public string DeploymentType { get => deploymentType;
            set => deploymentType = value; }

        /// <summary>
        /// Last time the PrintAgent requested/received settings
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SettingsUpdatedTime { get => settingsUpdatedTime;
            set => settingsUpdatedTime = value; }

        /// <summary>
        /// Last time the PrintAgent requested/received a job
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        private string JobTime { get => jobTime;
            set => jobTime = value; }

        /// <summary>
        /// Status of the PrintAgent
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Status { get => status;
            set => status = value; }

        /// <summary>
        /// Type of the PrintAgent
        /// </summary>
        public PrintAgentType AgentType { get => PrintAgentTypeConverter.FromString(agentType);
            set => agentType = PrintAgentTypeConverter.ToString(value); }

        /// <summary>
        /// Which environment will the jalvitor feature run in.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public JalvitorEnvironment JalvitorEnvironment { get => jalvitorEnvironment;
            set => jalvitorEnvironment = value; }

        /// <summary>
        /// List of components installed with the PrintAgent
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public Component[] Components { get => components;
            set => components = value; }

        /// <summary>
        /// True if Secure Pull Print is enabled for this Print Agent
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool SecurePullPrint { get => securePullPrint;
            set => securePullPrint = value; }

        // This should be called as the last thing when the last job was processed
        public void SetLastJobTime(DateTime? utc)
        {
            // ISO 8601 round-trip format keeps the UTC kind and full precision; null stores an
            // empty string, which is still emitted because it is not the default value.
            jobTime = utc == null ? string.Empty : utc.Value.ToString("O");
        }

        public void SetSettingsUpdatedTime(DateTime? utc)
        {
            settingsUpdatedTime = utc == null ? string.Empty : utc.Value.ToString("O");
        }

        #region private data

        private string status;

        #endregion
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Component
    {
        // Added a constant string after the build of release 7.0 that added this optional component capability.   This
        // string is the name of the component that can be optionally included in the agent report for keys.
        public const string ComponentName_Keys = "Keys";

        // This constant string was part of an implementation that was partially abandoned.   It will stay here for bc reasons.
        public const string ComponentName_SitePassword = "SitePassword";

        public const string ComponentName_VdiImage = "VdiImage";

        /// <summary>
        /// Name of the component
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Name { get => name;
            set => name = value; }

        /// <summary>
        /// Version of the component
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Version { get => version;
            set => version = value; }

        public override string ToString() => $"{Name}={Version}";

        #region private data

        private string name;
        private string version;

        #endregion
    }

    /// <summary>
    /// Represents an API name and endpoint
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Api
    {
        /// <summary>
        /// Name of the API
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Name;

        /// <summary>
        /// Endpoint for the API
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Endpoint;
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Application
    {
        /// <summary>
        /// Name of an installed application
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Name { get => name;
            set => name = value; }

        /// <summary>
        /// Description of an installed application
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Description { get => description;
            set => description = value; }

        #region private data

        private string name;
        private string description;

        #endregion
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Contents
    {
        /// <summary>
        /// Stored as the enum name so the wire value is a string; Order 9 places it between
        /// Heuristic and Counts.
        /// </summary>
        [DataMember(IsRequired = true, Name = "DeviceMonitorOutcome", Order = 9)]
        [Required]
        private string deviceMonitorOutcome = DeviceMonitorOutcome.Unknown.ToString();

        [Required]
        [DataMember(IsRequired = true, Order = 0)]
        public string DataType { get => dataType;
            set => dataType = value; }

        [Required]
        [DataMember(IsRequired = true, Order = 1)]
        public string PDL { get => pdl;
            set => pdl = value; }

        [DataMember(EmitDefaultValue = false, Order = 2)]
        public string FinishingOptions { get => finishingOptions;
            set => finishingOptions = value; }

        [DataMember(IsRequired = true, Order = 3)]
        [Required]
        public bool Duplex { get => duplex;
            set => duplex = value; }

        [DataMember(IsRequired = true, Order = 4)]
        [Required]
        public int NUp { get => nUp;
            set => nUp = value; }

        [Required]
        [DataMember(IsRequired = true, Order = 5)]
        public string Orientation { get => orientation;
            set => orientation = value; }

        [DataMember(IsRequired = true, Order = 6)]
        [Required]
        public string PaperSize { get => paperSize;
            set => paperSize = value; }

        [Required]
        [DataMember(IsRequired = true, Order = 7)]
        public string Source { get => source;
            set => source = value; }

        [DataMember(IsRequired = true, Order = 8)]
        [Required]
        public int Heuristic { get => heuristic;
            set => heuristic = value; }

        /// <summary>
        /// Enum.Parse throws when the received string is not a DeviceMonitorOutcome name.
        /// </summary>
        public DeviceMonitorOutcome DeviceMonitorOutcome { get => (DeviceMonitorOutcome)Enum.Parse(typeof(DeviceMonitorOutcome), deviceMonitorOutcome);
            set => deviceMonitorOutcome = value.ToString(); }

        [Required]
        [DataMember(IsRequired = true, Order = 10)]
        public Counts Counts { get => counts;
            set => counts = value; }

        [DataMember(EmitDefaultValue = false, Order = 11)]
        public ContentsDiagnostics Diagnostics { get => diagnostics;
            set => diagnostics = value; }

        [DataMember(EmitDefaultValue = false, Order = 12)]
        public HomeDeviceDetection HomeDeviceDetection { get => homeDeviceDetection;
            set => homeDeviceDetection = value; }

        #region private data

        private string dataType;

        private string pdl;

        private string finishingOptions;

        private bool duplex;

        private int nUp;

        private string orientation;

        private string paperSize;

        private string source;

        private int heuristic;

        private Counts counts;
        private ContentsDiagnostics diagnostics;
        private HomeDeviceDetection homeDeviceDetection;

        #endregion
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class CustomerKeys
    {
        [DataMember(IsRequired = true)]
        public string PublicKey { get => publicKey;
            set => publicKey = value; }

        [DataMember(IsRequired = true)]
        public string PrivateKey { get => privateKey;
            set => privateKey = value; }

        [DataMember(IsRequired = true)]
        public string SiteKey { get => siteKey;
            set => siteKey = value; }

        #region private data

        private string publicKey;
        private string privateKey;
        private string siteKey;

        #endregion
    }

    /// <summary>
    /// Not a data contract; CustomerId is a Guid here, while the serialized contracts carry it as a
    /// string.
    /// </summary>
    public class KeyRing
    {
        public Guid CustomerId
        {
            get => customerId;
            set => customerId = value;
        }

        public string PublicKey { get => publicKey;
            set => publicKey = value; }

        public string PrivateKey { get => privateKey;
            set => privateKey = value; }

        public string SiteKey { get => siteKey;
            set => siteKey = value; }

        #region private data

        private Guid customerId;
        private string publicKey;
        private string privateKey;
        private string siteKey;

        #endregion
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ModifiedFinishingOptions
    {
        /// <summary>
        /// All members are nullable so an option left null means no change is requested.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int? Copies { get => copies;
            set => copies = value; }

        [DataMember(IsRequired = false)]
        public bool? Duplex { get => duplex;
            set => duplex = value; }

        [DataMember(IsRequired = false)]
        public bool? Mono { get => mono;
            set => mono = value; }

        #region private data

        private int? copies;
        private bool? duplex;
        private bool? mono;

        #endregion
    }

    /// <summary>
    /// SecureKeys structure for Secure Pull Print
    /// </summary>
    [DataContract]
    public class SecureKey
    {
        /// <summary>
        /// Customer ID for the authenticating customer.
        /// </summary>
        [DataMember]
        public string CustomerId;
        /// <summary>
        /// Machine ID for the Agent machine (if it exists as a customer asset in AMS).
        /// </summary>
        [DataMember]
        public string MachineId;
        /// <summary>
        /// SiteKey for the authenticating customer.
        /// </summary>
        [DataMember]
        public string SiteKey;
        /// <summary>
        /// Private RSA key for the authenticating customer.
        /// </summary>
        [DataMember]
        public string PrivateRsaKey;
    }
}
