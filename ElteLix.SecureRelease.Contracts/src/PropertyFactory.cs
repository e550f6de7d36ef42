using System;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// A class for creating property metadata objects.
    /// </summary>
    public static class PropertyFactory
    {
        /// <summary>
        /// <para>Creates an instance of <see cref="Property"/>.</para>
        /// </summary>
        /// <param name="typeCode">A string representation of the type code the property should be associated with.</param>
        /// <param name="name">The name of the property.</param>
        /// <param name="value">The value of the property.</param>
        /// <exception cref="ArgumentNullException">If the <paramref name="name"/> or <paramref name="value"/> is a null reference.</exception>
        /// <exception cref="ArgumentException">If the <paramref name="name"/> is an empty string.<br/>-or-<br/>If the <paramref name="typeCode"/> is null-or-empty string.</exception>
        /// <exception cref="OverflowException">If the type of the <paramref name="value"/> object can not be converted to the <see cref="P:ElteLix.SecureRelease.Contracts.Property.TypeCode"/> specified.</exception>
        public static Property CreateProperty(string typeCode, string name, string value)
        {
            // A null or empty typeCode means String. Parsing is case-sensitive, so "Int32" is
            // accepted but "int32" throws ArgumentException.
            return CreateProperty(string.IsNullOrEmpty(typeCode) ? TypeCode.String : (TypeCode)Enum.Parse(typeof(TypeCode), typeCode, false), name, value);
        }

        /// <summary>
        /// <para>Creates a property of <paramref name="typeCode"/> <see cref="TypeCode"/>.</para>
        /// </summary>
        /// <param name="typeCode">The type code the property should be associated with.</param>
        /// <param name="name">The name of the property.</param>
        /// <param name="value">The value of the property.</param>
        /// <exception cref="ArgumentNullException">If the <paramref name="name"/> or <paramref name="value"/> is a null reference.</exception>
        /// <exception cref="ArgumentException">If the <paramref name="name"/> is an empty string.</exception>
        /// <exception cref="OverflowException">If the type of the <paramref name="value"/> object can not be converted to the <see cref="P:ElteLix.SecureRelease.Contracts.Property.TypeCode"/> specified.</exception>
        public static Property CreateProperty(TypeCode typeCode, string name, string value)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("name", name);
            ArgumentValidator.ValidateArgumentNotNull("value", value);

            // The invariant culture makes parsing independent of the server locale. For example,
            // Int32 with "42" stores the boxed int 42. "abc" throws FormatException, and
            // "3000000000" as Int32 throws OverflowException.
            return new Property(typeCode, name, Convert.ChangeType(value, typeCode, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Creates a Property that is a UTF-8 encoded Xml string.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="value">An Xml representation of the string.</param>
        /// <exception cref="ArgumentNullException">If the <paramref name="name"/> or <paramref name="value"/> is a null reference.</exception>
        /// <exception cref="ArgumentException">If the <paramref name="name"/> is an empty string.</exception>
        public static Property CreateXmlProperty(string name, XElement value)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("name", name);
            ArgumentValidator.ValidateArgumentNotNull("value", value);

            // The XML is stored as a String property. Disabling formatting keeps it on one line
            // with no indentation whitespace, so <a><b/></a> is stored exactly like that.
            return new Property(TypeCode.String, name, value.ToString(SaveOptions.DisableFormatting));
        }
    }
}
