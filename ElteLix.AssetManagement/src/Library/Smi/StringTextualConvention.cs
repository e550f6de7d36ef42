/*
 * Turns SNMP values into display text for MIB textual conventions. StringTextualConvention parses
 * an octet-format display hint into specs once, in its constructor, and then applies them byte by
 * byte in Format. NamedNumberTextualConvention maps a value's text to its enumeration name. Both
 * return null for null data and describe themselves as an XML Comment element.
 */
namespace ElteLix.AssetManagement.Library.Smi {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;
    using Lextm.SharpSnmpLib;
    using ElteLix.AssetManagement.Interfaces;

    /// <summary>
    /// Formats an octet string by an RFC 2579 octet-format DISPLAY-HINT, e.g. "1x:" for a MAC
    /// address or "255a" for text: each spec takes [*]length, a format (a, t, d, o, x), an
    /// optional separator and, after "*", an optional terminator; the last spec repeats until the
    /// data ends. Values that are not octet strings use their own text.
    /// </summary>
    public sealed class StringTextualConvention : ITextualConvention, IXmlDocumentation {
        /// <summary>
        /// One parsed hint element; with Repeat set, the next data byte gives how many values of
        /// Length octets this element formats.
        /// </summary>
        private sealed class Spec {
            public bool Repeat;
            public int Length;
            public char Format;
            public char? Separator;
            public char? Terminator;
        }

        private readonly List<Spec> specs = new List<Spec>();

        public StringTextualConvention(string format) {
            this.Hint = format;
            int i = 0;
            while (i < format.Length) {
                var spec = new Spec();
                // A leading '*' makes the element read its repeat count from the data.
                if (format[i] == '*') {
                    spec.Repeat = true;
                    i++;
                }
                int start = i;
                while (i < format.Length && char.IsDigit(format[i])) {
                    i++;
                }
                // Both a digit length and a known format letter are required, so "x" or "2" alone
                // throws.
                if (i == start || i >= format.Length || "atdox".IndexOf(format[i]) < 0) {
                    throw new ArgumentException("Invalid definition for StringTextualConvention: " + format);
                }
                spec.Length = int.Parse(format.Substring(start, i - start), CultureInfo.InvariantCulture);
                spec.Format = format[i++];
                // A following character that is not a digit or '*' is the separator, so "1x:"
                // gives ':' while "1x1d" has none.
                if (i < format.Length && !char.IsDigit(format[i]) && format[i] != '*') {
                    spec.Separator = format[i++];
                }
                // Only repeated elements take a second such character as terminator, so "*1x:/"
                // gives separator ':' and terminator '/'.
                if (spec.Repeat && i < format.Length && !char.IsDigit(format[i]) && format[i] != '*') {
                    spec.Terminator = format[i++];
                }
                specs.Add(spec);
            }
        }

        /// <summary>
        /// Kept as given so XmlDocumentation can quote it.
        /// </summary>
        public string Hint { get; private set; }

        public object Format(ISnmpData data) {
            if (data == null) {
                return null;
            }
            var octets = data as OctetString;
            if (octets == null) {
                return data.ToString();
            }

            var bytes = octets.GetRaw();
            var text = new StringBuilder();
            int pos = 0;
            for (int index = 0; pos < bytes.Length; index++) {
                var spec = specs[Math.Min(index, specs.Count - 1)];
                // The count byte is consumed and not printed; a count of 0 formats no values for
                // this element.
                int repeat = spec.Repeat ? bytes[pos++] : 1;
                for (int r = 0; r < repeat && pos < bytes.Length; r++) {
                    // The last value may be shorter than Length when the data runs out.
                    int take = Math.Min(spec.Length, bytes.Length - pos);
                    text.Append(FormatValue(spec.Format, bytes, pos, take));
                    pos += take;
                    bool lastOfRepeat = r == repeat - 1;
                    // No separator follows the final byte, and after the last repetition the
                    // terminator takes the separator's place.
                    if (pos < bytes.Length && spec.Separator.HasValue && !(lastOfRepeat && spec.Terminator.HasValue)) {
                        text.Append(spec.Separator.Value);
                    }
                }
                // The terminator is written only when more data follows.
                if (spec.Terminator.HasValue && pos < bytes.Length) {
                    text.Append(spec.Terminator.Value);
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// For 'd' and 'o' the bytes are read as one big-endian unsigned number, so 0x01 0x00 gives
        /// 256 in decimal and 400 in octal.
        /// </summary>
        private static string FormatValue(char format, byte[] bytes, int offset, int count) {
            switch (format) {
                case 'a':
                    return Encoding.ASCII.GetString(bytes, offset, count);
                case 't':
                    return Encoding.UTF8.GetString(bytes, offset, count);
                case 'x':
                    // Each byte becomes two lowercase hex digits with nothing between them inside
                    // one value; separators come only from the hint.
                    return string.Concat(bytes.Skip(offset).Take(count).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                default:
                    ulong value = 0;
                    for (int i = 0; i < count; i++) {
                        value = (value << 8) | bytes[offset + i];
                    }
                    return format == 'o' ? Convert.ToString((long)value, 8) : value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public XElement XmlDocumentation {
            get {
                return new XElement("Comment", string.Format("Format the SNMP octet string by the display hint '{0}'", this.Hint));
            }
        }
    }

    /// <summary>
    /// Formats an enumerated integer by its name; numbers without a name stay numbers.
    /// </summary>
    public sealed class NamedNumberTextualConvention : ITextualConvention, IXmlDocumentation {
        private readonly Dictionary<string, string> names;

        public NamedNumberTextualConvention(IEnumerable<NamedNumber> namedNumbers) {
            this.names = new Dictionary<string, string>();
            foreach (var namedNumber in namedNumbers) {
                // A later entry with the same number replaces an earlier name.
                this.names[namedNumber.Number] = namedNumber.Name;
            }
        }

        public object Format(ISnmpData data) {
            if (data == null) {
                return null;
            }
            string name;
            // Lookup uses the value's text, so the stored numbers must match how the data's
            // ToString renders them; unknown numbers are returned as that text.
            var number = data.ToString();
            return this.names.TryGetValue(number, out name) ? name : number;
        }

        public XElement XmlDocumentation {
            get {
                return new XElement("Comment", string.Format("Convert the SNMP value into one of the names {0}", string.Join(", ", this.names.Values.ToArray())));
            }
        }
    }
}
