using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts
{
    /// <summary>
    /// The MPS server's registration API at <c>&lt;ServerUrl&gt;/AgentRegistration</c> (REST, XML).
    /// <c>GET Ping</c> answers when the server is reachable.
    /// </summary>
    [ServiceContract(Namespace = AgentDataContract.Namespace)]
    public interface IAgentRegistrationService
    {
        /// <summary>
        /// Registers this agent with the customer's registration code; the answer carries the
        /// agent's identity and credentials for the agents API.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Register")]
        AgentRegistrationResponse Register(AgentRegistrationRequest request);

        /// <summary>
        /// The public endpoints (e.g. "CloudConnector") this agent may use.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "PublicApis?agentGuid={agentGuid}")]
        Api[] GetPublicApis(string agentGuid);
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class AgentRegistrationRequest
    {
        [DataMember] public string RegistrationCode { get; set; }
        [DataMember] public string MachineName { get; set; }
        [DataMember] public string AgentVersion { get; set; }

        /// <summary>
        /// Base64 SHA-256 of the customer's site key, so the server can tell the keys belong to the customer.
        /// </summary>
        [DataMember] public string SiteKeyHash { get; set; }
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class AgentRegistrationResponse
    {
        [DataMember] public string AgentGuid { get; set; }
        [DataMember] public string Username { get; set; }
        [DataMember] public string Password { get; set; }
        [DataMember] public string CustomerId { get; set; }
        [DataMember] public string CustomerName { get; set; }
        [DataMember] public bool IsBlueprint { get; set; }
        [DataMember] public Api[] Apis { get; set; }
    }

    /// <summary>
    /// A named public endpoint: the print agent's <see cref="PrintAgent.Contracts.Api"/>.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class Api : PrintAgent.Contracts.Api
    {
    }

    /// <summary>
    /// The customer's keys from the registration file: the site key, the RSA key pair (XML) and
    /// the site password (same shape as the print agent's CustomerKeys).
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class CustomerKeys
    {
        [DataMember] public string SiteKey { get; set; }
        [DataMember] public string PrivateKey { get; set; }
        [DataMember] public string PublicKey { get; set; }
        [DataMember] public string SitePassword { get; set; }
    }
}
