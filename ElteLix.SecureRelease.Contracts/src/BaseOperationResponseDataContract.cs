namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Data contract that provides warnings back to the caller.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public abstract class BaseOperationResponseDataContract : BasePropertyStorageDataContract
    {
        /// <summary>
        /// Initializes a new instance of the BaseOperationResponseDataContract class
        /// </summary>
        protected BaseOperationResponseDataContract()
        : this(new List<WarningInformation>())
        {
        }

        /// <summary>
        /// Initializes a new instance of the BaseOperationResponseDataContract class
        /// </summary>
        /// <param name="warnings">Warnings.</param>
        protected BaseOperationResponseDataContract(IList<WarningInformation> warnings)
        {
            // A null list throws. The parameterless constructor passes an empty list, so Warnings
            // is never null after construction. The list is stored by reference, not copied.
            ArgumentValidator.ValidateArgumentNotNull("warnings", warnings);
            Warnings = warnings;
        }

        /// <summary>
        /// Gets or sets a list of warnings that operation generated.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<WarningInformation> Warnings { get; set; }
    }
}
