namespace ElteLix.SecureRelease.Contracts
{
    using System.ComponentModel;
    using System.IO;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Web;
    using ElteLix.Communications.Contracts;

    /// <summary>
    /// The Web device communicates to the Secure Release system using this contract. 
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    public interface IWebSecureReleaseServiceOperations
    {
        /// <summary>
        /// List job activities from the Secure Release system.
        /// </summary>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [WebGet(UriTemplate = "/JobActivities", ResponseFormat = WebMessageFormat.Json)]
        [Description("List job activities from the Secure Release system.")]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        Message GetJobActivitiesList();

        /// <summary>
        /// Record job activity in the Secure Release system.
        /// </summary>
        /// <param name="requestBody">
        /// The request body.
        /// </param>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/JobActivities", ResponseFormat = WebMessageFormat.Json)]
        [Description("Register job activity step in the Secure Release system.")]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        Message RegisterJobActivityStep(Stream requestBody);

        /// <summary>
        /// List servers.
        /// </summary>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [WebGet(UriTemplate = "/Servers", ResponseFormat = WebMessageFormat.Json)]
        [Description("List servers.")]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        Message GetServers();

        /// <summary>
        /// List secure port printers.
        /// </summary>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [WebGet(UriTemplate = "/SecurePortPrinters", ResponseFormat = WebMessageFormat.Json)]
        [Description("List secure port printers.")]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        Message GetSecurePortPrinters();
    }
}
