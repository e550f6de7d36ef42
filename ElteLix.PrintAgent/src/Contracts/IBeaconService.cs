/*
 * Declares the REST contract, under printAgentCommunication, through which agents reach the beacon
 * server: liveness check, customer registration, agent reporting and settings, job upload singly
 * or in batches, user import, log upload, customer data and SNMP configurations. Most routes are
 * scoped by a customer code taken from the path, and some also by an agent id. JSON carries the
 * typed requests and responses, while the batch, user-import and log operations take the raw
 * request body as a Stream and get their other values from the query string.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

using ElteLix.PrintAgent.Contracts.AgentSettings;

namespace ElteLix.PrintAgent.Contracts
{
	/// <summary>
	/// Provides the public face of an API for print streams to be accepted from a virtual device and
	/// for the delivery of the associated policy information.
	/// </summary>
    [ServiceContract]
    public interface IBeaconService
    {
        /// <summary>
        /// Only this operation and RegisterCustomer carry the Anonymous category; the other
        /// operations carry no category.
        /// </summary>
        [Category("Anonymous")]
        [WebInvoke(RequestFormat = WebMessageFormat.Json,
                    Method = "GET", UriTemplate = "printAgentCommunication/ping")]
        [OperationContract]
        void Ping();

        /// <summary>
        /// Posted to a route with no customer code in it; the JSON body and the response are the
        /// typed registration request and response.
        /// </summary>
        [Category("Anonymous")]
        [WebInvoke(RequestFormat = WebMessageFormat.Json,
                    UriTemplate = "printAgentCommunication/customers/registrations", Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        RegisterCustomerResponse RegisterCustomer(RegisterCustomerRequest registerCustomerRequest);

        /// <summary>
        /// Returns no body, so the HTTP status of the GET is the only result the caller gets.
        /// </summary>
        [WebInvoke(RequestFormat = WebMessageFormat.Json, UriTemplate = "printAgentCommunication/customers/{customerCode}/agents/{agentId}",
            Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void CheckRegistration();

        /// <summary>
        /// Shares its URI with CheckRegistration; the PUT verb tells them apart, and the Agent
        /// record travels as the JSON body.
        /// </summary>
        [WebInvoke(RequestFormat = WebMessageFormat.Json, UriTemplate = "printAgentCommunication/customers/{customerCode}/agents/{agentId}",
            Method = "PUT", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        ReportAgentResponse ReportAgent(Agent agent);

        [WebInvoke(RequestFormat = WebMessageFormat.Json, UriTemplate = "printAgentCommunication/customers/{customerCode}/agents/{agentId}/settings",
            Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        Settings GetSettings();

        /// <summary>
        /// Unlike GetSettings, this route carries no agent id, so the settings are put at customer
        /// level.
        /// </summary>
        [WebInvoke(RequestFormat = WebMessageFormat.Json, UriTemplate = "printAgentCommunication/customers/{customerCode}/agents/settings/ActiveDirectorySettings",
            Method = "PUT", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void PutActiveDirectorySettings(PutSettingsRequest putSettingsRequest);

        /// <summary>
        /// This GET and the POST of PostJob share one route, one listing a customer's jobs and the
        /// other adding one.
        /// </summary>
        [WebInvoke(RequestFormat = WebMessageFormat.Json, UriTemplate = "printAgentCommunication/customers/{customerCode}/jobs",
          Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        Job[] GetAllJobs();

        /// <summary>
        /// A single Job is the JSON body; many jobs at once go through PostJobBatch instead.
        /// </summary>
        [WebInvoke(RequestFormat = WebMessageFormat.Json, UriTemplate = "printAgentCommunication/customers/{customerCode}/jobs",
         Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void PostJob(Job job);
        
        /// <summary>
        /// No RequestFormat is set because the body is read as a raw Stream, which must be the only
        /// body parameter.
        /// </summary>
        [WebInvoke(UriTemplate = "printAgentCommunication/customers/{customerCode}/jobs/batch", 
            Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void PostJobBatch(Stream multipartJobs);

        /// <summary>
        /// The filename is bound from the query string so that the Stream can be the whole request
        /// body.
        /// </summary>
        [WebInvoke(UriTemplate = "printAgentCommunication/customers/{customerCode}/users/import?filename={filename}", 
            Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void ImportUsers(string filename, Stream stream);

        /// <summary>
        /// The filename and correlationId are bound from the query string; the log content is the
        /// raw body stream.
        /// </summary>
        [WebInvoke(UriTemplate = "printAgentCommunication/customers/{customerCode}/agents/{agentId}/logs?filename={filename}&correlationId={correlationId}",
            Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void StoreLog(string filename, string correlationId, Stream stream);

        /// <summary>
        /// Upload and download of private data share this route and differ only by verb; the data
        /// is a single string both ways.
        /// </summary>
        [WebInvoke(RequestFormat = WebMessageFormat.Json, UriTemplate = "printAgentCommunication/customers/{customerCode}/privatedata",
          Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        void UploadCustomerData(string customerData);

        [WebInvoke(RequestFormat = WebMessageFormat.Json, UriTemplate = "printAgentCommunication/customers/{customerCode}/privatedata",
          Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        string DownloadCustomerData();

        /// <summary>
        /// Like Ping and RegisterCustomer, this route has no customer code in it.
        /// </summary>
        [WebInvoke(RequestFormat = WebMessageFormat.Json, UriTemplate = "printAgentCommunication/publicApis",
            Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        IList<Api> GetPublicApis();

#pragma warning disable 1591 // no XML comment

        /// <summary>
        /// SNMP configurations are fetched per customer, not per agent.
        /// </summary>
        [WebInvoke(RequestFormat = WebMessageFormat.Json, UriTemplate = "printAgentCommunication/customers/{customerCode}/SnmpConfigurations",
            Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        SnmpV3Configurations GetSnmpConfigurations();
    }
#pragma warning restore 1591 // no XML comment
}
