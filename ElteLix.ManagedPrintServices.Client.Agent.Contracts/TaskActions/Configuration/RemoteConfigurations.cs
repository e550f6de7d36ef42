using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;
using ElteLix.AssetManagement.Library.TaskFramework;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration
{
    /// <summary>
    /// Remote device walk: the devices to walk (each with the correlation the upload is filed under) and how.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    [TaskActionConfiguration]
    public class RemoteDeviceWalkConfiguration : BaseContract
    {
        [DataMember]
        public string[] NetworkAddresses { get; set; }

        [DataMember]
        public string[] Correlation { get; set; }

        [DataMember]
        public BaseSnmpSettings Snmp { get; set; }

        [DataMember]
        public BaseWebCrawlerSettings Web { get; set; }
    }

    /// <summary>
    /// Remote diagnostics control: each value left null keeps the agent's current setting.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    [TaskActionConfiguration]
    public class RemoteDiagnosticsControlConfiguration : BaseContract
    {
        [DataMember]
        public bool? DumpCollectedData { get; set; }

        [DataMember]
        public RemoteLoggingConfiguration Logging { get; set; }
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class RemoteLoggingConfiguration
    {
        [DataMember]
        public bool? UseFileLog { get; set; }

        [DataMember]
        public bool? IncludeVerbose { get; set; }

        [DataMember]
        public int? MaxLogFileSizeInMb { get; set; }
    }
}
