/*
 * Records and reads SNMP walks in several file formats. BinaryWalkRecorder writes each variable as
 * a BER-encoded SEQUENCE, and BinaryWalkReader splits the file back into those sequences by their
 * own length fields. LoadedWalkReader calls a subclass's Load on the first Read and then hands out
 * one object per call until it returns null. Its subclasses parse binary, CSV, snmpwalk text and
 * XML files, and the text-based formats share CreateData to turn a type name and value text into
 * SNMP data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Lextm.SharpSnmpLib;

namespace ElteLix.AssetManagement.Library.Simulator
{
    /// <summary>
    /// Writes a device walk as a binary walk file: one BER variable binding (SEQUENCE of the
    /// object identifier and its value) after another.
    /// </summary>
    public sealed class BinaryWalkRecorder : IDisposable
    {
        private readonly Stream stream;
        /// <summary>
        /// When true, Dispose flushes the stream but leaves closing it to the caller.
        /// </summary>
        private readonly bool leaveOpen;

        /// <summary>
        /// Creates or truncates the file; the recorder owns this stream, so Dispose closes it.
        /// </summary>
        public BinaryWalkRecorder(string fileName) : this(File.Create(fileName), false)
        {
        }

        public BinaryWalkRecorder(Stream stream, bool leaveOpen)
        {
            ArgumentValidator.ValidateArgumentNotNull("stream", stream);
            this.stream = stream;
            this.leaveOpen = leaveOpen;
        }

        public void Write(Variable variable)
        {
            // Each record carries its own length in the SEQUENCE header, which lets
            // BinaryWalkReader find where the next record starts.
            var bytes = new Sequence(new ISnmpData[] { variable.Id, variable.Data }).ToBytes();
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            // Flushing happens even when leaveOpen is true, so the caller sees all written
            // bindings in the stream.
            stream.Flush();
            if (!leaveOpen)
                stream.Dispose();
        }
    }

    /// <summary>
    /// Reads a walk that is loaded whole, handing out one object per Read.
    /// </summary>
    public abstract class LoadedWalkReader : WalkReader
    {
        /// <summary>
        /// Null until the first Read, then reused, so Load runs once per reader.
        /// </summary>
        private IEnumerator<SnmpDataObject> objects;

        protected LoadedWalkReader(string filename) : base(filename)
        {
        }

        protected abstract IEnumerable<SnmpDataObject> Load();

        public override SnmpDataObject Read()
        {
            if (objects == null)
                objects = Load().GetEnumerator();
            // Null marks the end of the walk.
            return objects.MoveNext() ? objects.Current : null;
        }

        /// <summary>
        /// Builds SNMP data from a type name (SnmpType or snmpwalk type) and its text.
        /// </summary>
        protected static ISnmpData CreateData(string type, string value)
        {
            value = value ?? string.Empty;
            // Case and hyphens are ignored, so "Counter-32", "counter32" and "COUNTER32" all reach
            // the same case.
            switch (type.Trim().ToUpperInvariant().Replace("-", string.Empty))
            {
                // Only the first signed number in the text is used, so snmpwalk text such as
                // "up(1)" gives 1; text with no digits leaves an empty string, which int.Parse
                // rejects.
                case "INTEGER": case "INTEGER32": return new Integer32(int.Parse(Regex.Match(value, @"-?\d+").Value, CultureInfo.InvariantCulture));
                case "COUNTER32": case "COUNTER": return new Counter32(uint.Parse(value.Trim(), CultureInfo.InvariantCulture));
                case "GAUGE32": case "GAUGE": return new Gauge32(uint.Parse(value.Trim(), CultureInfo.InvariantCulture));
                case "COUNTER64": return new Counter64(ulong.Parse(value.Trim(), CultureInfo.InvariantCulture));
                // Takes the first run of digits, so "(12345) 0:02:03.45" gives 12345 ticks.
                case "TIMETICKS": return new TimeTicks(uint.Parse(Regex.Match(value, @"\d+").Value, CultureInfo.InvariantCulture));
                case "OID": case "OBJECTIDENTIFIER": return new ObjectIdentifier(value.Trim());
                case "IPADDRESS": return new IP(System.Net.IPAddress.Parse(value.Trim()));
                // Bytes may be split by spaces or colons, so "00 1A:2b" gives three bytes; each
                // token is parsed as base-16.
                case "HEXSTRING": return new OctetString(value.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray());
                case "NULL": return new Null();
                // Any other type name, STRING included, becomes an octet string; one pair of
                // surrounding double quotes is removed, while a value made of a single quote
                // character is kept as it is.
                default: return new OctetString(value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\"") ? value.Substring(1, value.Length - 2) : value);
            }
        }
    }

    /// <summary>
    /// Reads a binary walk file written by BinaryWalkRecorder.
    /// </summary>
    public class BinaryWalkReader : LoadedWalkReader
    {
        public BinaryWalkReader(string filename) : base(filename)
        {
        }

        protected override IEnumerable<SnmpDataObject> Load()
        {
            // The whole file is read up front, but each record is parsed only when the caller
            // moves to it.
            var bytes = File.ReadAllBytes(Filename);
            int pos = 0;
            while (pos < bytes.Length)
            {
                // start marks the SEQUENCE tag byte; pos then steps to the first length byte.
                int start = pos++;
                int length = bytes[pos++];
                // BER long form: the low seven bits give how many big-endian length bytes follow,
                // so 0x82 0x01 0x2C means 300 content bytes.
                if ((length & 0x80) != 0)
                {
                    int count = length & 0x7F;
                    length = 0;
                    for (int i = 0; i < count; i++)
                        length = (length << 8) | bytes[pos++];
                }
                // Skipping the content puts pos on the next record's tag, and the bytes from start
                // to pos are the whole encoded SEQUENCE.
                pos += length;
                var binding = (Sequence)DataFactory.CreateSnmpData(bytes.Skip(start).Take(pos - start).ToArray());
                // Element 0 is the object identifier and element 1 its value, the order
                // BinaryWalkRecorder writes them.
                yield return new SnmpDataObject((ObjectIdentifier)binding[0], binding[1]);
            }
        }
    }

    /// <summary>
    /// Reads a CSV walk: one "object identifier,type,value" line per object.
    /// </summary>
    public class CsvWalkReader : LoadedWalkReader
    {
        public CsvWalkReader(string filename) : base(filename)
        {
        }

        protected override IEnumerable<SnmpDataObject> Load()
        {
            foreach (var line in File.ReadLines(Filename).Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                // At most three fields, so commas inside the value stay part of it; lines with
                // fewer fields are skipped without error.
                var fields = line.Split(new[] { ',' }, 3);
                if (fields.Length == 3)
                    yield return new SnmpDataObject(new ObjectIdentifier(fields[0].Trim()), CreateData(fields[1], fields[2].Trim()));
            }
        }
    }

    /// <summary>
    /// Reads snmpwalk text output (".1.3.6.1.2.1.1.5.0 = STRING: name").
    /// </summary>
    public class PrintFleetWalkReader : LoadedWalkReader
    {
        /// <summary>
        /// Group 1 is the dotted identifier without its leading dot, group 2 the optional type
        /// before a colon, and group 3 the rest of the line.
        /// </summary>
        private static readonly Regex LinePattern = new Regex(@"^\s*\.?([\d.]+)\s*=\s*(?:([\w-]+):\s*)?(.*)$");

        public PrintFleetWalkReader(string filename) : base(filename)
        {
        }

        protected override IEnumerable<SnmpDataObject> Load()
        {
            foreach (var line in File.ReadLines(Filename))
            {
                var match = LinePattern.Match(line);
                // A line with no type prefix is read as STRING; lines that do not match the
                // pattern are skipped.
                if (match.Success)
                    yield return new SnmpDataObject(new ObjectIdentifier(match.Groups[1].Value), CreateData(match.Groups[2].Success ? match.Groups[2].Value : "STRING", match.Groups[3].Value.Trim()));
            }
        }
    }

    /// <summary>
    /// Reads an XML walk: Variable elements with oid, type and value attributes.
    /// </summary>
    public class AsfxWalkReader : LoadedWalkReader
    {
        public AsfxWalkReader(string filename) : base(filename)
        {
        }

        protected override IEnumerable<SnmpDataObject> Load()
        {
            // Unlike the other readers this parses the whole document and builds the full list
            // before the first Read returns; a missing type attribute means STRING, and a missing
            // value gives empty text.
            return XDocument.Load(Filename).Descendants("Variable")
                .Select(v => new SnmpDataObject(new ObjectIdentifier((string)v.Attribute("oid")), CreateData((string)v.Attribute("type") ?? "STRING", (string)v.Attribute("value"))))
                .ToList();
        }
    }
}
