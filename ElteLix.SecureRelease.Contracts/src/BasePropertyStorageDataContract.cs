namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Data Contract that provides storage for 'property' values.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public abstract class BasePropertyStorageDataContract : PropertyBag
    {
        /// <summary>
        /// Initializes a new instance of the BasePropertyStorageDataContract class.
        /// </summary>
        protected BasePropertyStorageDataContract()
        {
        }
    }
}
