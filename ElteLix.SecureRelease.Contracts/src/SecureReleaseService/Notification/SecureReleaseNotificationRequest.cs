namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.Notification
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Secure Release notification request.
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    [Serializable]
    public class SecureReleaseNotificationRequest : BaseOperationRequestDataContract
    {
        /// <summary>
        /// The operation pattern.
        /// </summary>
        private string operationPattern;

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureReleaseNotificationRequest"/> class.
        /// </summary>
        public SecureReleaseNotificationRequest()
            : this(Guid.Empty, ".*")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureReleaseNotificationRequest"/> class.
        /// </summary>
        /// <param name="eventId">The event id.</param>
        /// <param name="operationPattern">The operation pattern.</param>
        public SecureReleaseNotificationRequest(Guid eventId, string operationPattern)
        {
            // Assigned through the property so that a null or empty pattern is replaced by ".*".
            this.EventId = eventId;
            this.OperationPattern = operationPattern;
        }

        /// <summary>
        /// Gets or sets the event id.
        /// </summary>
        /// <value>The event id.</value>
        [DataMember(IsRequired = true)]
        public Guid EventId { get; set; }

        /// <summary>
        /// Gets or sets the operation pattern.
        /// </summary>
        /// <value>The operation pattern.</value>
        [DataMember(IsRequired = true)]
        public string OperationPattern 
        {
            get
            {
                return this.operationPattern;
            }

            set
            {
                // A null or empty pattern becomes ".*", the same default the parameterless
                // constructor uses, so the getter never returns null or empty. The setter also
                // runs during deserialization, so an empty pattern received on the wire is
                // normalized too.
                if (string.IsNullOrEmpty(value))
                {
                    value = ".*";
                }

                this.operationPattern = value;
            }
        }
    }
}
