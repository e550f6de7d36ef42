namespace ElteLix.SecureRelease.Contracts
{
    using System.ComponentModel;
    using System.IO;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Web;
    using ElteLix.Communications.Contracts;

    /// <summary>
    /// Submit and work with jobs in the secure release system using HTTP/JSON web operations.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    public interface IWebSecureReleaseJobOperations
    {
        /// <summary>
        /// List jobs from the Secure Release system.
        /// </summary>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [WebGet(UriTemplate = "/", ResponseFormat = WebMessageFormat.Json)]
        [Description("List jobs from the Secure Release system.")]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        Message GetJobList();

        /// <summary>
        /// Retrieve a job from the Secure Release system.
        /// </summary>
        /// <param name="identifier">
        /// The job identifier.
        /// </param>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [WebGet(UriTemplate = "/{identifier}", ResponseFormat = WebMessageFormat.Json)]
        [Description("Retrieve a job from the Secure Release system.")]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        Message GetJob(string identifier);

        /// <summary>
        /// Delete a job from the Secure Release system.
        /// </summary>
        /// <param name="identifier">
        /// The job identifier.
        /// </param>
        /// <param name="requestBody">
        /// The request body.
        /// </param>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        [WebInvoke(Method = "DELETE", UriTemplate = "/{identifier}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        [Description("Delete a job from the Secure Release system.")]
        Message DeleteJob(string identifier, Stream requestBody);

        /// <summary>
        /// Update job information in the Secure Release system.
        /// </summary>
        /// <param name="identifier">
        /// The job identifier.
        /// </param>
        /// <param name="requestBody">
        /// The request body.
        /// </param>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        [WebInvoke(Method = "PUT", UriTemplate = "/{identifier}", BodyStyle = WebMessageBodyStyle.Bare)]
        [Description("Update job information in the Secure Release system. .")]
        Message UpdateJob(string identifier, Stream requestBody);

        /// <summary>
        /// Execute an operation on a given job in the Secure Release system.
        /// </summary>
        /// <param name="identifier">
        /// The job identifier.
        /// </param>
        /// <param name="requestBody">
        /// The request body.
        /// </param>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        [WebInvoke(Method = "POST", UriTemplate = "/{identifier}", BodyStyle = WebMessageBodyStyle.Bare)]
        [Description("Execute an operation on a given job in the Secure Release system. .")]
        Message JobOperation(string identifier, Stream requestBody);

        /// <summary>
        /// Add a new job to the Secure Release System.
        /// </summary>
        /// <param name="requestBody">
        /// The request body.
        /// </param>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        [WebInvoke(Method = "POST", UriTemplate = "/AddJob", BodyStyle = WebMessageBodyStyle.Bare)]
        [Description("Add a new job to the Secure Release System.")]
        Message AddJob(Stream requestBody);
    }
}
