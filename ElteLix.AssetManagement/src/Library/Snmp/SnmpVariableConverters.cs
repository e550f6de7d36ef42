/*
 * Turns the value of an SNMP variable into the form a caller asks for. Each converter reports its
 * target type through Type and does the work in Convert: DefaultSnmpVariableConverter hands back
 * the raw data, TypeSnmpVariableConverter<T> casts, formats or parses the value into T, and
 * TextualConventionVariableConverter formats it by a MIB display hint. The typed and display-hint
 * converters return null for a missing variable and for the SNMP exception values.
 * AssetDataContextSnmpVariableConverter also needs asset data, and Bind wraps it with fixed asset
 * data into a plain ISnmpVariableConverter.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Interfaces;

namespace ElteLix.AssetManagement.Library.Snmp
{
    /// <summary>
    /// Keeps the SNMP data as received.
    /// </summary>
    public sealed class DefaultSnmpVariableConverter : ISnmpVariableConverter
    {
        /// <summary>
        /// A single shared instance, which the private constructor keeps as the only one.
        /// </summary>
        public static readonly DefaultSnmpVariableConverter Instance = new DefaultSnmpVariableConverter();

        private DefaultSnmpVariableConverter()
        {
        }

        public Type Type
        {
            get { return typeof(ISnmpData); }
        }

        public object Convert(Variable variable)
        {
            // No conversion happens here, so exception values such as noSuchObject come back as
            // data rather than null.
            return variable == null ? null : variable.Data;
        }
    }

    /// <summary>
    /// Converts an SNMP value to T: numbers from the integer types, text from octet strings and
    /// the text of any other value; a TruthValue (1 true, 2 false) gives bool. Exception values
    /// (noSuchObject, noSuchInstance, endOfMibView, null) give null.
    /// </summary>
    public class TypeSnmpVariableConverter<T> : ISnmpVariableConverter, IXmlDocumentation
    {
        public Type Type
        {
            get { return typeof(T); }
        }

        public object Convert(Variable variable)
        {
            var data = variable == null ? null : variable.Data;
            if (data == null || IsException(data.TypeCode))
            {
                return null;
            }

            // A nullable target converts to its underlying type: a T of int? works as int, and the
            // boxed int is returned.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // Values already of the target type pass through unchanged, for example an OctetString
            // when T is OctetString, or any data when T is ISnmpData.
            if (type.IsInstanceOfType(data))
            {
                return data;
            }
            if (type == typeof(string))
            {
                // Any SNMP value becomes its text here, numbers included, so a Gauge32 of 42 gives
                // "42".
                return data.ToString();
            }

            // Null when the value is not one of the five numeric SNMP types. In that case the
            // steps below fall back to the value's text.
            object number = Number(data);
            if (type == typeof(bool))
            {
                // Only the number 1 gives true, so a TruthValue of 2 and any other number give
                // false. A text value must read "True" or "False" in any case, or bool.Parse
                // throws FormatException.
                return number != null ? (object)(System.Convert.ToInt64(number, CultureInfo.InvariantCulture) == 1) : bool.Parse(data.ToString());
            }
            if (type.IsEnum)
            {
                // An Integer32 of 3 gives the enum member with value 3, even when no such member
                // is defined. Text is parsed as a long, so a name such as "up" throws
                // FormatException.
                return Enum.ToObject(type, number ?? long.Parse(data.ToString(), CultureInfo.InvariantCulture));
            }
            // A Counter32 of 7 with T of int gives 7. Octet-string text " 12 " is trimmed and
            // gives 12. A number too large for T throws OverflowException.
            return System.Convert.ChangeType(number ?? data.ToString().Trim(), type, CultureInfo.InvariantCulture);
        }

        internal static bool IsException(SnmpType typeCode)
        {
            // The SNMP Null type is treated like the three exception values, so it gives null
            // instead of a converted value.
            return typeCode == SnmpType.NoSuchObject || typeCode == SnmpType.NoSuchInstance || typeCode == SnmpType.EndOfMibView || typeCode == SnmpType.Null;
        }

        private static object Number(ISnmpData data)
        {
            switch (data.TypeCode)
            {
                // The signed and unsigned 32-bit types widen to long without loss. Counter64 stays
                // ulong, because its values may exceed long.
                case SnmpType.Integer32: return (long)((Integer32)data).ToInt32();
                case SnmpType.Counter32: return (long)((Counter32)data).ToUInt32();
                case SnmpType.Gauge32: return (long)((Gauge32)data).ToUInt32();
                case SnmpType.TimeTicks: return (long)((TimeTicks)data).ToUInt32();
                case SnmpType.Counter64: return ((Counter64)data).ToUInt64();
                default: return null;
            }
        }

        public XElement XmlDocumentation
        {
            // For a T of int, the comment reads "Convert the SNMP value into data type 'Int32'".
            get { return new XElement("Comment", string.Format("Convert the SNMP value into data type '{0}'", typeof(T).Name)); }
        }
    }

    /// <summary>
    /// Formats the SNMP value by a MIB DISPLAY-HINT: an integer hint ("d-2", "x") or an octet
    /// string hint ("1x:", "255a").
    /// </summary>
    public class TextualConventionVariableConverter : ISnmpVariableConverter, IXmlDocumentation
    {
        private readonly Smi.ITextualConvention textualConvention;

        public TextualConventionVariableConverter(string displayHint)
        {
            // A null or empty hint is rejected before any convention is built.
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("displayHint", displayHint);
            // IntegerTextualConvention.MatchPattern decides whether a hint counts as an integer
            // hint, and any hint that does not match goes to the string convention.
            this.textualConvention = System.Text.RegularExpressions.Regex.IsMatch(displayHint, Smi.IntegerTextualConvention.MatchPattern)
                ? (Smi.ITextualConvention)new Smi.IntegerTextualConvention(displayHint)
                : new Smi.StringTextualConvention(displayHint);
        }

        public Type Type
        {
            get { return typeof(string); }
        }

        public object Convert(Variable variable)
        {
            var data = variable == null ? null : variable.Data;
            if (data == null || TypeSnmpVariableConverter<string>.IsException(data.TypeCode))
            {
                return null;
            }
            // Exception values stop before this point, so the convention only sees real data.
            return this.textualConvention.Format(data);
        }

        public XElement XmlDocumentation
        {
            // Null when the chosen convention does not implement IXmlDocumentation.
            get { return (this.textualConvention as IXmlDocumentation)?.XmlDocumentation; }
        }
    }

    /// <summary>
    /// A converter that needs the asset data collected so far (e.g. the printer's character set).
    /// Bind gives a converter that uses the given asset data.
    /// </summary>
    public abstract class AssetDataContextSnmpVariableConverter : ISnmpVariableConverter
    {
        public abstract Type Type { get; }

        /// <summary>
        /// Implementations receive the variable and the asset data. The asset data is
        /// AssetData.Empty when the unbound Convert is used.
        /// </summary>
        public abstract object Convert(Variable variable, IAssetData assetData);

        /// <summary>
        /// Without bound asset data the conversion sees empty asset data.
        /// </summary>
        public object Convert(Variable variable)
        {
            return Convert(variable, AssetData.Empty);
        }

        public ISnmpVariableConverter Bind(IAssetData assetData)
        {
            // Each call builds a new wrapper and leaves the converter unchanged, so one converter
            // can be bound to several sets of asset data.
            return new BoundConverter(this, assetData);
        }

        private sealed class BoundConverter : ISnmpVariableConverter
        {
            private readonly AssetDataContextSnmpVariableConverter converter;
            private readonly IAssetData assetData;

            public BoundConverter(AssetDataContextSnmpVariableConverter converter, IAssetData assetData)
            {
                this.converter = converter;
                this.assetData = assetData;
            }

            public Type Type
            {
                // The wrapper reports the wrapped converter's target type.
                get { return this.converter.Type; }
            }

            public object Convert(Variable variable)
            {
                // Every conversion uses the asset data given to Bind, however many variables pass
                // through.
                return this.converter.Convert(variable, this.assetData);
            }
        }
    }
}
