/*
 * Turns raw SNMP values into display text. The default convention returns the value's own string
 * form. The integer convention parses a format string such as "x" or "d-2" once into a base or a
 * decimal-place count, then at format time picks a converter matching the value's SNMP type and
 * applies the chosen base or scaling. Unsupported types or a null value give null from the integer
 * convention.
 */
namespace ElteLix.AssetManagement.Library.Smi {
    using System;
    using System.Xml.Linq;
    using System.Text.RegularExpressions;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Interfaces;

    public class DefaultTextualConvention : ITextualConvention, IXmlDocumentation {
        // Properties

        public static DefaultTextualConvention Instance { get { return instance; } }

        private DefaultTextualConvention() {}

        /// <summary>
        /// Null data gives an empty string instead of null.
        /// </summary>
        public object Format(ISnmpData data) {
            if (data == null) {
                return string.Empty;
            }

            return data.ToString();
        }

        // IXmlDocumentation

        public XElement XmlDocumentation {
            get {
                return new XElement(
                    "Comment",
                    string.Format("(Default) Convert the SNMP value into data type '{0}'", "string"));
            }
        }

        // Fields

        private static DefaultTextualConvention instance = new DefaultTextualConvention();
    }
    
    internal sealed class IntegerTextualConvention : ITextualConvention, IXmlDocumentation {
        /// <summary>
        /// Accepts a leading b, o or x, or exactly d with an optional dash and digit count, e.g.
        /// "d" or "d-2".
        /// </summary>
        public const string MatchPattern = "^[box]|^d(-\\d+)?$";
        /// <summary>
        /// Unanchored, so Match takes the first type letter it finds; for "d-2" the type group is d
        /// and dp is 2.
        /// </summary>
        private const string SplitPattern = "(?<type>[box])|(?<type>d)(?:-(?<dp>\\d+))?";

        public IntegerTextualConvention(string format) :
            this(Regex.Match(format, SplitPattern)) {
        }

        public IntegerTextualConvention(Match match) {
            if (match != null && match.Success) {
                switch (match.Groups["type"].Value) {
                    case "b":
                        this.Type = TextualConventionType.binary;
                        break;

                    case "o":
                        this.Type = TextualConventionType.octal;
                        break;

                    case "x":
                        this.Type = TextualConventionType.hexadecimal;
                        break;

                    // A bare "d" leaves DecimalPlaces at zero, so the value prints unscaled.
                    case "d":
                        // set to the default before we process the rest of the format; allows the default to be what is specified
                        // an override, IE we can set the default to "integer" and the default number of decimals to 2
                        this.Type = TextualConventionType.number;

                        if (match.Groups["dp"].Success) {
                            this.DecimalPlaces = Convert.ToInt32(match.Groups["dp"].Value);
                        }

                        break;

                    default:
                        throw new ArgumentException("Invalid definition for IntegerTextualConvention");
                }
            } else {
                // Both a failed match and an unknown type letter throw, so every built instance
                // has a known Type.
                throw new ArgumentException("Invalid definition for IntegerTextualConvention");
            }
        }

        // Properties

        public TextualConventionType Type { get; private set; }
        public int DecimalPlaces { get; private set; }

        // ITextualConvention

        object ITextualConvention.Format(ISnmpData data) {
            if (data == null) {
                return null;
            }

            // The casts sit inside lambdas so none runs until the type check below has picked the
            // right one; casting up front would throw for other SNMP types.
            var asBinary = new Func<object>(() => { return Convert.ToString((Int64)((Gauge32)data).ToUInt32(), 2); });
            var asHexadecimal = new Func<object>(() => { return Convert.ToString((Int64)((Gauge32)data).ToUInt32(), 16); });
            var asOctal = new Func<object>(() => { return Convert.ToString((Int64)((Gauge32)data).ToUInt32(), 8); });
            // With DecimalPlaces 2, a reading of 12345 becomes 12345 / 100 = 123.45, printed as
            // "123.45".
            var asNumber = new Func<object>(() => { return this.DecimalPlaces != 0 ? Convert.ToString(((Gauge32)data).ToUInt32() / Math.Pow(10, this.DecimalPlaces)) : Convert.ToString(((Gauge32)data).ToUInt32()); });

            // Gauge32 keeps the converters defined above; each other supported type swaps in
            // converters that read its own value.
            switch (data.TypeCode) {
                case Lextm.SharpSnmpLib.SnmpType.Gauge32:
                    break;

                case Lextm.SharpSnmpLib.SnmpType.Counter32:
                    asBinary = new Func<object>(() => { return Convert.ToString((Int64)((Counter32)data).ToUInt32(), 2); });
                    asHexadecimal = new Func<object>(() => { return Convert.ToString((Int64)((Counter32)data).ToUInt32(), 16); });
                    asOctal = new Func<object>(() => { return Convert.ToString((Int64)((Counter32)data).ToUInt32(), 8); });
                    asNumber = new Func<object>(() => { return this.DecimalPlaces != 0 ? Convert.ToString(((Counter32)data).ToUInt32() / Math.Pow(10, this.DecimalPlaces)) : Convert.ToString(((Counter32)data).ToUInt32()); });
                    break;

                case Lextm.SharpSnmpLib.SnmpType.Integer32:
                    // Integer32 keeps its signed value, so negatives print in two's complement
                    // form in bases 2, 8 and 16.
                    asBinary = new Func<object>(() => { return Convert.ToString(((Integer32)data).ToInt32(), 2); });
                    asHexadecimal = new Func<object>(() => { return Convert.ToString(((Integer32)data).ToInt32(), 16); });
                    asOctal = new Func<object>(() => { return Convert.ToString(((Integer32)data).ToInt32(), 8); });
                    asNumber = new Func<object>(() => { return this.DecimalPlaces != 0 ? Convert.ToString(((Integer32)data).ToInt32() / Math.Pow(10, this.DecimalPlaces)) : Convert.ToString(((Integer32)data).ToInt32()); });
                    break;

                case Lextm.SharpSnmpLib.SnmpType.Counter64:
                    asBinary = new Func<object>(() => { return Convert.ToString((Int64)((Counter64)data).ToUInt64(), 2); });
                    asHexadecimal = new Func<object>(() => { return Convert.ToString((Int64)((Counter64)data).ToUInt64(), 16); });
                    asOctal = new Func<object>(() => { return Convert.ToString((Int64)((Counter64)data).ToUInt64(), 8); });
                    asNumber = new Func<object>(() => { return this.DecimalPlaces != 0 ? Convert.ToString(((Counter64)data).ToUInt64() / Math.Pow(10, this.DecimalPlaces)) : Convert.ToString(((Counter64)data).ToUInt64()); });
                    break;

                default:
                    // Any type not listed, such as octet strings, formats to null.
                    return null;
            }

            switch (this.Type) {
                case TextualConventionType.binary:
                    // Convert.ToString yields lowercase digits without prefix: 5 gives "101" here,
                    // 255 gives "ff" in hexadecimal.
                    return asBinary();

                case TextualConventionType.hexadecimal:
                    return asHexadecimal();

                case TextualConventionType.octal:
                    return asOctal();

                case TextualConventionType.number:
                    return asNumber();
            }

            return null;
        }

        public XElement XmlDocumentation {
            get {
                return new XElement(
                    "Comment",
                    string.Format("Convert the SNMP value into '{0}'", this.Type));
            }
        }
    }
}
