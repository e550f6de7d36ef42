/*
 * Turns an SNMP integer value into text by a short format string: b, o or x choose binary, octal
 * or hexadecimal, and d or d-N choose decimal scaled by N places. The constructor parses the
 * format into Type and DecimalPlaces once and throws ArgumentException on anything it cannot read.
 * Format builds converters for the value's SNMP type and runs only the one Type selects.
 */
using System;
using System.Text.RegularExpressions;

using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library.Smi {
    internal sealed class IntegerTextualConvention : ITextualConvention, IXmlDocumentation {
        /// <summary>
        /// Accepts text that starts with b, o or x, whatever follows, or that is exactly d, or d-
        /// plus digits: "x4" and "d-2" match, "d2" does not.
        /// </summary>
        public const string MatchPattern = @"^[box]|^d(-\d+)?$";
        /// <summary>
        /// Unanchored, so the first b, o, x or d anywhere in the text wins; for "d-2" the type
        /// group is d and dp is 2.
        /// </summary>
        private const string SplitPattern = @"(?<type>[box])|(?<type>d)(?:-(?<dp>\d+))?";

        public IntegerTextualConvention(string format) : this(Regex.Match(format, SplitPattern)) {
        }

        public IntegerTextualConvention(Match match) {
            if (match != null && match.Success) {
                switch (match.Groups["type"].Value) {
                case "b": this.Type = TextualConventionType.binary; break;
                case "o": this.Type = TextualConventionType.octal; break;
                case "x": this.Type = TextualConventionType.hexadecimal; break;
                case "d":
                    this.Type = TextualConventionType.number;
                    // Without a -N suffix DecimalPlaces stays 0, which Format prints as a plain
                    // integer, the same as d-0.
                    if (match.Groups["dp"].Success) {
                        this.DecimalPlaces = Convert.ToInt32(match.Groups["dp"].Value);
                    }

                    break;
                default: throw new ArgumentException("Invalid definition for IntegerTextualConvention");
                }
            } else {
                throw new ArgumentException("Invalid definition for IntegerTextualConvention");
            }
        }

        public TextualConventionType Type { get; private set; }

        public int DecimalPlaces { get; private set; }

        object ITextualConvention.Format(ISnmpData data) {
            if (data == null) {
                return null;
            }

            Func<object> binary, hexadecimal, octal, number;
            switch (data.TypeCode) {
            case SnmpType.Gauge32:
                // Widened to long because Convert.ToString has radix overloads for int and long
                // only; values above 2^31 then print as positive numbers instead of as two's
                // complement.
                binary = () => Convert.ToString((long)((Gauge32)data).ToUInt32(), 2);
                hexadecimal = () => Convert.ToString((long)((Gauge32)data).ToUInt32(), 16);
                octal = () => Convert.ToString((long)((Gauge32)data).ToUInt32(), 8);
                // Divides by 10^DecimalPlaces as a double, formatted in the current culture: 1234
                // with d-2 gives 12.34.
                number = () => this.DecimalPlaces != 0 ? Convert.ToString(((Gauge32)data).ToUInt32() / Math.Pow(10d, this.DecimalPlaces)) : Convert.ToString(((Gauge32)data).ToUInt32());
                break;
            case SnmpType.Counter32:
                binary = () => Convert.ToString((long)((Counter32)data).ToUInt32(), 2);
                hexadecimal = () => Convert.ToString((long)((Counter32)data).ToUInt32(), 16);
                octal = () => Convert.ToString((long)((Counter32)data).ToUInt32(), 8);
                number = () => this.DecimalPlaces != 0 ? Convert.ToString(((Counter32)data).ToUInt32() / Math.Pow(10d, this.DecimalPlaces)) : Convert.ToString(((Counter32)data).ToUInt32());
                break;
            case SnmpType.Integer32:
                // The int overload prints negatives as 32-bit two's complement, so -1 becomes
                // ffffffff in hexadecimal.
                binary = () => Convert.ToString(((Integer32)data).ToInt32(), 2);
                hexadecimal = () => Convert.ToString(((Integer32)data).ToInt32(), 16);
                octal = () => Convert.ToString(((Integer32)data).ToInt32(), 8);
                number = () => this.DecimalPlaces != 0 ? Convert.ToString(((Integer32)data).ToInt32() / Math.Pow(10d, this.DecimalPlaces)) : Convert.ToString(((Integer32)data).ToInt32());
                break;
            case SnmpType.Counter64:
                binary = () => Convert.ToString((long)((Counter64)data).ToUInt64(), 2);
                hexadecimal = () => Convert.ToString((long)((Counter64)data).ToUInt64(), 16);
                octal = () => Convert.ToString((long)((Counter64)data).ToUInt64(), 8);
                number = () => this.DecimalPlaces != 0 ? Convert.ToString(((Counter64)data).ToUInt64() / Math.Pow(10d, this.DecimalPlaces)) : Convert.ToString(((Counter64)data).ToUInt64());
                break;
            // Other SNMP types, such as OctetString, yield null.
            default: return null;
            }

            switch (this.Type) {
            case TextualConventionType.binary: return binary();
            case TextualConventionType.hexadecimal: return hexadecimal();
            case TextualConventionType.octal: return octal();
            case TextualConventionType.number: return number();
            default: return null;
            }
        }

        public System.Xml.Linq.XElement XmlDocumentation => new System.Xml.Linq.XElement("Comment", string.Format("Convert the SNMP value into '{0}'", this.Type.ToString()));

    }
}
