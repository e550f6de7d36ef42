namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.ServiceModel;
    using Communications.Contracts;

    /// <summary>
    /// Message contract that provides storage for 'property' values.
    /// </summary>
    [MessageContract(WrapperNamespace = Constants.Namespace)]
    [Serializable]
    public abstract class BasePropertyStorageMessageContract : BaseMessageContract
    {
        /// <summary>
        /// Initializes a new instance of the BasePropertyStorageMessageContract class
        /// </summary>
        protected BasePropertyStorageMessageContract()
        {
            // The bag is created here so Properties is never null after construction, and callers
            // can set values without a null check. The header is marked MustUnderstand, so the
            // receiving endpoint has to process it.
            Properties = new PropertyBag();
        }

        /// <summary>
        /// Gets or sets a collection of 'properties' that can be provided and retrieved either by the client or server as required. This provides a flexible mechanism
        /// for passing information between the client and the server in a strongly typed manner, rather than resorting to passing simple 'name/value' pairs.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public PropertyBag Properties { get; set; }
    }
}
