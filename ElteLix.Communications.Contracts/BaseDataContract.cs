using System;
using System.Runtime.Serialization;

namespace ElteLix.Communications.Contracts
{
    /// <summary>
    /// Base of the data contracts. A contract stamps its ContractVersion in its constructor;
    /// members introduced in later versions get their defaults from
    /// SetDefaultValuesForIntroducedProperties, which also runs before deserialization (WCF skips
    /// constructors), so an older payload that lacks them still yields set values.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public abstract class BaseDataContract : BaseContract, ICloneable, IExtensibleDataObject
    {
        [NonSerialized]
        private ExtensionDataObject _extensionData;

        protected BaseDataContract()
        {
            this.ContractVersion = Constants.InterfaceVersion10;
        }

        /// <summary>
        /// Gets or sets the version of the contract the instance was written with; a payload that
        /// has none is read as 1.0.
        /// </summary>
        [DataMember(IsRequired = false)]
        public Version ContractVersion { get; set; }

        object ICloneable.Clone()
        {
            // Shallow copy: reference-typed members and extension data are shared with the clone.
            return this.MemberwiseClone();
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            this.ContractVersion = Constants.InterfaceVersion10;
            this.SetDefaultValuesForIntroducedProperties();
        }

        /// <summary>
        /// Inheritors set the default values of the members added in later contract versions.
        /// </summary>
        protected virtual void SetDefaultValuesForIntroducedProperties()
        {
        }

        /// <summary>
        /// Keeps unknown members from newer contract versions so they survive a round trip.
        /// </summary>
        ExtensionDataObject IExtensibleDataObject.ExtensionData
        {
            get { return _extensionData; }
            set { _extensionData = value; }
        }
    }
}
