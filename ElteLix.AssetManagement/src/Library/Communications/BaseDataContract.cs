/*
 * Base for data contracts: default values are set both on construction and just before
 * deserialization, and unknown members met during deserialization are kept as extension data so
 * they can be written back out. The generic subclass fixes the XML root type to T.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library.Communications
{
    [DataContract(Namespace = Constants.Namespace)]
    public abstract class BaseDataContract : BaseContract, ICloneable, IExtensibleDataObject
    {
        [NonSerialized]
        private ExtensionDataObject _extensionData;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "calling virtual method is the intend")]
        protected BaseDataContract()
        {
            this.InitializeDefaultValues();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "Use of MemberwiseClone by derived classes should be explicit.")]
        object ICloneable.Clone()
        {
            // A shallow copy, so reference-typed members, the extension data among them, are
            // shared with the clone.
            return this.MemberwiseClone();
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // DataContractSerializer creates objects without running their constructors, so this
            // hook is where a deserialized instance gets its defaults; members present in the data
            // overwrite them afterwards.
            this.InitializeDefaultValues();
        }

        /// <summary>
        /// Inheritors can override this method to initialize default values during construction or deserialization
        /// </summary>
        protected virtual void InitializeDefaultValues()
        {
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "Property used internally only by WCF.")]
        ExtensionDataObject IExtensibleDataObject.ExtensionData
        {
            get
            {
                return _extensionData;
            }
            set
            {
                this.SetProperty("ExtensionData", ref _extensionData, value);
            }
        }
    }

    [Serializable]
    [DataContract(Namespace = Constants.Namespace)]
    public abstract class BaseDataContract<T> : BaseDataContract
        where T : class
    {
        public static T FromXml(string xml)
        {
            return (T)BaseContract.FromXml<T>(xml);
        }

        public override string ToXml()
        {
            // Uses T as the root contract type instead of the runtime type.
            return this.ToXml(typeof(T));
        }
    }
}
