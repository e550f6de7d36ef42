/*
 * Declares an HTTP service contract and an enum of agent download kinds. Each WebInvoke attribute
 * gives an operation's HTTP verb and its URI template under printAgentCommunication. The
 * {customerCode} and {agentId} placeholders have no matching method parameter, while {filename}
 * and {correlationId} do.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using ElteLix.PrintAgent.WebHostSlim;

namespace ElteLix.PrintAgent.Contracts
{
    [ServiceContract]
    public interface IBeaconService
    {
        /// <summary>
        /// Only Ping is marked with the Anonymous category; no other operation here carries a
        /// Category attribute.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "printAgentCommunication/ping", RequestFormat = WebMessageFormat.Json)]
        [Category("Anonymous")]
        void Ping();

        /// <summary>
        /// CheckRegistration and ReportAgent share this URI template, and only the HTTP verb tells
        /// them apart: GET checks the registration, PUT reports the agent.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "printAgentCommunication/customers/{customerCode}/agents/{agentId}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void CheckRegistration();

        [WebInvoke(Method = "PUT", UriTemplate = "printAgentCommunication/customers/{customerCode}/agents/{agentId}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ReportAgentResponse ReportAgent(Agent agent);

        [WebInvoke(Method = "GET", UriTemplate = "printAgentCommunication/customers/{customerCode}/agents/{agentId}/settings", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ElteLix.PrintAgent.Contracts.AgentSettings.Settings GetSettings();

        /// <summary>
        /// Unlike the other agent routes, this template has no {agentId}, so the address identifies
        /// only the customer.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "printAgentCommunication/customers/{customerCode}/agents/settings/ActiveDirectorySettings", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void PutActiveDirectorySettings(PutSettingsRequest putSettingsRequest);

        [WebInvoke(Method = "GET", UriTemplate = "printAgentCommunication/customers/{customerCode}/jobs", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Job[] GetAllJobs();

        [WebInvoke(Method = "POST", UriTemplate = "printAgentCommunication/customers/{customerCode}/jobs", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void PostJob(Job job);

        /// <summary>
        /// Receives the whole request body as a raw Stream and sets no RequestFormat, whereas
        /// PostJob receives a single typed Job.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "printAgentCommunication/customers/{customerCode}/jobs/batch", ResponseFormat = WebMessageFormat.Json)]
        void PostJobBatch(System.IO.Stream multipartJobs);

        [WebInvoke(Method = "POST", UriTemplate = "printAgentCommunication/customers/{customerCode}/users/import?filename={filename}", ResponseFormat = WebMessageFormat.Json)]
        void ImportUsers(string filename, System.IO.Stream stream);

        /// <summary>
        /// The query placeholders match the like-named string parameters, and the Stream parameter
        /// comes last.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "printAgentCommunication/customers/{customerCode}/agents/{agentId}/logs?filename={filename}&correlationId={correlationId}", ResponseFormat = WebMessageFormat.Json)]
        void StoreLog(string filename, string correlationId, System.IO.Stream stream);

        [WebInvoke(Method = "GET", UriTemplate = "printAgentCommunication/publicApis", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IList<Api> GetPublicApis();

        [WebInvoke(Method = "GET", UriTemplate = "printAgentCommunication/customers/{customerCode}/SnmpConfigurations", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SnmpV3Configurations GetSnmpConfigurations();
    }

    /// <summary>
    /// Values are grouped by platform in blocks of 100: the full installer sits at the block base
    /// and the update at base plus one. Since Unknown is -1, default(AgentDownloadType) equals
    /// WindowsFullInstaller.
    /// </summary>
    public enum AgentDownloadType
    {
        Unknown = -1,
        WindowsFullInstaller = 0,
        WindowsUpdate = 1,
        DeviceCollectionRules = 2,

        MacFullInstaller = 100,
        MacUpdate = 101,
        JalvitorFullInstaller = 200,
        JalvitorUpdate = 201,
        OpenIdLinuxFullInstaller = 300,
        OpenIdLinuxUpdate = 301
    }
}
