namespace ElteLix.SecureRelease.Contracts
{
    using System.ServiceModel;
    using ElteLix.SecureRelease.Contracts.SecureReleaseService.Notification;

    /// <summary>
    /// The Secure Release system uses this contract to invoke the notification client code.
    /// </summary>
    public interface ISecureReleaseNotificationEvent
    {
        /// <summary>
        /// Sends notification to listening clients.
        /// </summary>
        /// <param name="secureReleaseNotificationEvent">
        /// The notification event
        /// </param>
        [OperationContract(IsOneWay = true)]
        void OnNotificationEvent(SecureReleaseNotificationEvent secureReleaseNotificationEvent);
    }
}
