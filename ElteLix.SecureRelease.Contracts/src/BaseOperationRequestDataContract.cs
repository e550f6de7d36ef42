namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Contract that provides a mechanism for signalling gateways to log specific operations on a particular job.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public abstract class BaseOperationRequestDataContract : BasePropertyStorageDataContract
    {
        /// <summary>
        /// Initializes a new instance of the BaseOperationRequestDataContract class.
        /// </summary>
        protected BaseOperationRequestDataContract()
        {
            // Logging defaults to on. A caller must set LogEvent to false explicitly for internal
            // operations, such as searches, that should not be recorded at the gateway.
            LogEvent = true;
        }

        /// <summary>
        /// Gets or sets identifier of the application or service requesting the operation.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Identifier RequestingIdentifier { get; set; }

        /// <summary>
        /// Gets or sets whether the operation should be logged at the gateway to record the event. Note that, in some circumstances, it may NOT be appropriate
        /// to log the event as it may be used for internal-only operations. (e.g. Search for a job).
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool LogEvent { get; set; }
    }
}
