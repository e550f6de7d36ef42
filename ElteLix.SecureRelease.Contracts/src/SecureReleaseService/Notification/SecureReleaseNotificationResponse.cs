namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.Notification
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents a Secure Release notification response.
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    [Serializable]
    public class SecureReleaseNotificationResponse : BaseOperationResponseDataContract
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SecureReleaseNotificationResponse"/> class.
        /// </summary>
        public SecureReleaseNotificationResponse()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureReleaseNotificationResponse"/> class.
        /// </summary>
        /// <param name="events">The events.</param>
        public SecureReleaseNotificationResponse(IList<SecureReleaseNotificationEvent> events)
        {
            // The list is stored by reference, so later changes to it are visible here. The
            // parameterless constructor leaves Events null.
            this.Events = events;
        }

        /// <summary>
        /// Gets or sets the events.
        /// </summary>
        /// <value>The events.</value>
        [DataMember(IsRequired = true)]
        public IList<SecureReleaseNotificationEvent> Events { get; set; }
    }
}
