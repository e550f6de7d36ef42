namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.Notification
{
    #region Using Directives

    using System;
    using ElteLix.Communications.Contracts.Subscription;
    using System.Runtime.Serialization;
    #endregion Using Directives

    /// <summary>
    /// A request to subscribe to a single operation of Secure Release notification events.
    /// </summary>
    [DataContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    [Serializable]
    public class SecureReleaseNotificationEventRequest : SubscribeRequest
    {
        /// <summary>
        /// The operation pattern.
        /// </summary>
        private string operationPattern;

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureReleaseNotificationEventRequest"/> class.
        /// </summary>
        public SecureReleaseNotificationEventRequest()
            : this(".*")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureReleaseNotificationEventRequest"/> class.
        /// </summary>
        /// <param name="operationPattern">The operation pattern.</param>
        public SecureReleaseNotificationEventRequest(string operationPattern)
            : base("OnNotificationEvent")
        {
            // Assigned through the property so that a null or empty pattern is replaced by ".*".
            this.OperationPattern = operationPattern;
        }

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
                // constructor uses. The getter never returns null or empty, including after
                // deserialization.
                if (string.IsNullOrEmpty(value))
                {
                    value = ".*";
                }

                this.operationPattern = value;
            }
        }
    }
}
