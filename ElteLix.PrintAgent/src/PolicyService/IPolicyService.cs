/*
 * Defines the HTTP endpoints that callers use to read a pending policy notification or
 * authentication request for a job and to send back the answer. Each pair shares one URI, keyed by
 * jobId, userName and domain from the query string; GET returns the details as a JObject and POST
 * takes a typed JSON response. Every operation is in the RequireAuthorization category. The
 * aliases make the contract and invoke attributes the WebHostSlim ones, while OperationContract
 * and Category stay the standard types.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.ServiceModel.Dispatcher;

// the agent hosts this contract with its own WebServiceHostSlim, which reads its own attributes
using ServiceContractAttribute = ElteLix.PrintAgent.WebHostSlim.ServiceContractAttribute;
using WebInvokeAttribute = ElteLix.PrintAgent.WebHostSlim.WebInvokeAttribute;
using WebMessageFormat = ElteLix.PrintAgent.WebHostSlim.WebMessageFormat;

using Newtonsoft.Json.Linq;

namespace ElteLix.PrintAgent.PolicyService
{
	/// <summary>
	/// Policy service interface that is notified by the policy object has Policy objects to be notified
	/// to the destination.
	/// </summary>
	[ServiceContract]
	public interface IPolicyService
    {
        [Category("RequireAuthorization")]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json, UriTemplate = "PolicyNotifications?jobId={jobId}&userName={userName}&domain={domain}")]
        [OperationContract]
        JObject GetPolicyNotification(string jobId, string userName, string domain);

        /// <summary>
        /// Same URI as GetPolicyNotification; the POST verb tells them apart, and the response
        /// object is the JSON body.
        /// </summary>
        [WebInvoke(RequestFormat= WebMessageFormat.Json, Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "PolicyNotifications?jobId={jobId}&userName={userName}&domain={domain}")]
        [OperationContract]
	      [Category("RequireAuthorization")]
        void SendUserPolicyResponse(string jobId, string userName, string domain, SendPolicyResponseRequest response);

        /// <summary>
        /// Works like GetPolicyNotification, but for the authentication request pending on the job.
        /// </summary>
        [Category("RequireAuthorization")]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json, UriTemplate = "Authentication?jobId={jobId}&userName={userName}&domain={domain}")]
        [OperationContract]
        JObject GetAuthentication(string jobId, string userName, string domain);

        /// <summary>
        /// The attributes are in a different order from the other operations, which has no effect.
        /// </summary>
        [OperationContract]
        [WebInvoke(RequestFormat= WebMessageFormat.Json, Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "Authentication?jobId={jobId}&userName={userName}&domain={domain}")]
	      [Category("RequireAuthorization")]
        void SendAuthenticationResponse(string jobId, string userName, string domain, SendAuthenticationResponseRequest response);
	}
}
