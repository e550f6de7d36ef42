namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Communications.Contracts;

    /// <summary>
    /// Message contract that defines the base response for all operations initiated via the Gateway Listener.
    /// </summary>
    [MessageContract(WrapperNamespace = Constants.Namespace)]
    [Serializable]
    public abstract class BaseOperationResponseMessageContract : BasePropertyStorageMessageContract
    {
        /// <summary>
        /// Initializes a new instance of the BaseOperationResponseMessageContract class.
        /// </summary>
        protected BaseOperationResponseMessageContract()
        {
        }

        /// <summary>
        /// Initializes a new instance of the BaseOperationResponseMessageContract class.
        /// </summary>
        /// <param name="warnings">Collection of warnings.</param>
        protected BaseOperationResponseMessageContract(IList<WarningInformation> warnings)
        {
            // A null list is rejected here. The parameterless constructor leaves Warnings null, so
            // readers of a response built that way must allow for null.
            ArgumentValidator.ValidateArgumentNotNull("warnings", warnings);
            Warnings = warnings;
        }

        /// <summary>
        /// Gets or sets a list of warnings that operation generated.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public IList<WarningInformation> Warnings { get; set; }
    }
}
