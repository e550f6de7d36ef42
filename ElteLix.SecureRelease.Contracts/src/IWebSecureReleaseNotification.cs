namespace ElteLix.SecureRelease.Contracts
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Web;
    using ElteLix.Communications.Contracts;
    using ElteLix.SecureRelease.Contracts.SecureReleaseService.Notification;

    /// <summary>
    /// Notification of Secure Release events using HTTP/JSON web operations.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    [ServiceKnownType(typeof(SecureReleaseNotificationEventRequest))]
    public interface IWebSecureReleaseNotification
    {
        /// <summary>
        /// Create a new notification event request with the indicated identifier.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [WebInvoke(UriTemplate = "/", Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        Message Events(SecureReleaseNotificationRequest request);

        /// <summary>
        /// Obtain info about a new Secure Release Notification Event, given the event identifier.
        /// </summary>
        /// <param name="eventId">
        /// The Event identifier.
        /// </param>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [WebGet(UriTemplate = "/{eventId}", ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        Message AnyOperation(string eventId);

        /// <summary>
        /// Filter the Notification Event retrieved from the queue, selecting on the operation.
        /// </summary>
        /// <param name="eventId">
        /// The Event identifier.
        /// </param>
        /// <param name="operation">
        /// The operation.
        /// </param>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [WebGet(UriTemplate = "/{eventId}?operation={operation}", ResponseFormat = WebMessageFormat.Json)]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        Message FilterbyOperation(string eventId, string operation);
    }
}
