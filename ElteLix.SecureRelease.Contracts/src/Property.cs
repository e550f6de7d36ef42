using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// A strongly typed property metadata object.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class Property
    {
        /// <summary>
        /// <para>Initializes a new instance of <see cref="Property"/>.</para>
        /// </summary>
        public Property()
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of <see cref="Property"/>.</para>
        /// </summary>
        /// <param name="typeCode">The type code the property should be associated with.</param>
        /// <param name="name">The name of the property.</param>
        /// <param name="value">The value of the property.</param>
        public Property(TypeCode typeCode, string name, object value)
        {
            // The TypeCode is not checked against the runtime type of value. PropertyFactory is
            // what keeps the two in step.
            TypeCode = typeCode;
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Returns the value after performing explicit typecast.
        /// </summary>
        public T GetValue<T>()
        {
            // This is an unboxing cast, so T must match the stored type exactly. A boxed Int32
            // read as GetValue<long>() throws InvalidCastException, and a null Value read as a
            // value type throws.
            return (T)Value;
        }

        /// <summary>
        /// <para>Gets or sets the name of the property.</para>
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Name { get; set; }

        /// <summary>
        /// <para>Gets or sets the type code for the property.</para>
        /// </summary>
        [DataMember(IsRequired = true)]
        public TypeCode TypeCode { get; set; }

        /// <summary>
        /// <para>Gets or sets the property.</para>
        /// </summary>
        [DataMember(IsRequired = true)]
        public object Value { get; set; }
    }
}
