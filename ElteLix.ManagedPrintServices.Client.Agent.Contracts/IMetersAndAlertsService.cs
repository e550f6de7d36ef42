using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts
{
    /// <summary>
    /// The MPS server's agent API (REST over HTTP(S), XML bodies), reached through
    /// <see cref="ChannelManager{T}"/> at the configured <c>ServerAgentsUrl</c>. Every call names the
    /// agent by its registration GUID. A 304 (not modified) or 404 answer reaches the caller as a
    /// <see cref="ProtocolException"/>.
    /// </summary>
    [ServiceContract(Namespace = AgentDataContract.Namespace)]
    public interface IMetersAndAlertsService
    {
        [OperationContract]
        [WebGet(UriTemplate = "agents/{agentGuid}/tasks")]
        Tasks.Tasks GetTasks(string agentGuid);

        [OperationContract]
        [WebGet(UriTemplate = "agents/{agentGuid}/snmpconfigurations")]
        SnmpV3Configurations GetSnmpConfigurations(string agentGuid);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "agents/{agentGuid}/snmpconfigurations")]
        void PostSnmpConfigurations(string agentGuid, SnmpV3Configurations configurations);

        [OperationContract]
        [WebGet(UriTemplate = "agents/{agentGuid}/collectorrules?version={version}")]
        Stream GetCollectorRules(string agentGuid, string version);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "agents/{agentGuid}/data/{kind}/{correlation}?file={file}")]
        void UploadData(string agentGuid, string correlation, string kind, string file, Stream data);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "agents/{agentGuid}/discoveryconfiguration")]
        void UpdateDiscoveryConfiguration(string agentGuid, DiscoveryConfiguration configuration);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "agents/{agentGuid}/operations")]
        void UpdateOperationStatus(string agentGuid, OperationStatusUpdate update);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "agents/{agentGuid}/information")]
        AgentInformationResponse ReportAgentInformation(string agentGuid, AgentInfo agentInformation);

        /// <summary>
        /// Posts one batch of collected devices; the answer lists the errors the server found (empty when all were taken).
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "agents/{agentGuid}/devices/{source}")]
        string[] PostDevices(string agentGuid, string source, Device[] devices);
    }
}
