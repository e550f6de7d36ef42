namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.ServiceModel;
    using Communications.Contracts;

    /// <summary>
    /// Contract that provides a mechanism for signalling gateways to log specific operations on a particular job.
    /// </summary>
    [MessageContract(WrapperNamespace = Constants.Namespace)]
    [Serializable]
    public abstract class BaseOperationRequestMessageContract : BasePropertyStorageMessageContract
    {
        /// <summary>
        /// Initializes a new instance of the BaseOperationRequestMessageContract class.
        /// </summary>
        protected BaseOperationRequestMessageContract()
        {
            // Operations are logged by default. A caller has to clear LogEvent explicitly for
            // internal-only calls that should leave no record at the gateway.
            LogEvent = true;
        }

        /// <summary>
        /// Gets or sets identifier of the application or service requesting the operation.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public Identifier RequestingIdentifier { get; set; }

        /// <summary>
        /// Gets or sets whether the operation should be logged at the gateway to record the event. Note that, in some circumstances, it may NOT be appropriate
        /// to log the event as it may be used for internal-only operations. (e.g. Search for a job).
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public bool LogEvent { get; set; }
    }
}
