// Stand-in for Lextm.SharpSnmpLib (not served by NuGet here): SNMP data types with BER encoding and decoding.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    public enum SnmpType : byte
    {
        EndMarker = 0x00,
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        Sequence = 0x30,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Opaque = 0x44,
        Counter64 = 0x46,
        NoSuchObject = 0x80,
        NoSuchInstance = 0x81,
        EndOfMibView = 0x82,
        GetRequestPdu = 0xA0,
        GetNextRequestPdu = 0xA1,
        ResponsePdu = 0xA2,
        SetRequestPdu = 0xA3,
        TrapV1Pdu = 0xA4,
        GetBulkRequestPdu = 0xA5,
        InformRequestPdu = 0xA6,
        TrapV2Pdu = 0xA7,
        ReportPdu = 0xA8,
    }

    public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }

    public enum ErrorCode
    {
        NoError = 0, TooBig = 1, NoSuchName = 2, BadValue = 3, ReadOnly = 4, GenError = 5, NoAccess = 6, WrongType = 7,
        WrongLength = 8, WrongEncoding = 9, WrongValue = 10, NoCreation = 11, InconsistentValue = 12, ResourceUnavailable = 13,
        CommitFailed = 14, UndoFailed = 15, AuthorizationError = 16, NotWritable = 17, InconsistentName = 18,
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
        byte[] ToBytes();
    }

    public class SnmpException : Exception
    {
        public SnmpException() { }
        public SnmpException(string message) : base(message) { }
        public SnmpException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>BER helpers: tag-length-value writing and reading.</summary>
    internal static class Ber
    {
        public static byte[] Tlv(byte tag, byte[] content)
        {
            var ms = new MemoryStream();
            ms.WriteByte(tag);
            WriteLength(ms, content.Length);
            ms.Write(content, 0, content.Length);
            return ms.ToArray();
        }

        public static byte[] Tlv(SnmpType tag, IEnumerable<byte[]> parts)
        {
            return Tlv((byte)tag, parts.SelectMany(p => p).ToArray());
        }

        public static void WriteLength(Stream s, int length)
        {
            if (length < 0x80) { s.WriteByte((byte)length); return; }
            var bytes = new List<byte>();
            for (var l = length; l > 0; l >>= 8) bytes.Insert(0, (byte)(l & 0xFF));
            s.WriteByte((byte)(0x80 | bytes.Count));
            foreach (var b in bytes) s.WriteByte(b);
        }

        /// <summary>Reads a tag and length at pos; returns the tag, sets pos to the content start and length to the content length.</summary>
        public static byte ReadHeader(byte[] buffer, ref int pos, out int length, int end)
        {
            if (pos + 2 > end) throw new SnmpException("truncated BER data");
            var tag = buffer[pos++];
            int first = buffer[pos++];
            if (first < 0x80) length = first;
            else
            {
                var count = first & 0x7F;
                if (count == 0 || count > 4 || pos + count > end) throw new SnmpException("invalid BER length");
                length = 0;
                for (var i = 0; i < count; i++) length = (length << 8) | buffer[pos++];
            }
            if (length < 0 || pos + length > end) throw new SnmpException("BER length exceeds data");
            return tag;
        }

        public static byte[] Signed(long value)
        {
            var bytes = new List<byte>();
            do { bytes.Insert(0, (byte)(value & 0xFF)); value >>= 8; }
            while (!((value == 0 && (bytes[0] & 0x80) == 0) || (value == -1 && (bytes[0] & 0x80) != 0)));
            return bytes.ToArray();
        }

        public static byte[] Unsigned(ulong value)
        {
            var bytes = new List<byte>();
            do { bytes.Insert(0, (byte)(value & 0xFF)); value >>= 8; } while (value != 0);
            if ((bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
            return bytes.ToArray();
        }

        public static long ReadSigned(byte[] b, int pos, int len)
        {
            if (len == 0) return 0;
            long v = (b[pos] & 0x80) != 0 ? -1 : 0;
            for (var i = 0; i < len; i++) v = (v << 8) | b[pos + i];
            return v;
        }

        public static ulong ReadUnsigned(byte[] b, int pos, int len)
        {
            ulong v = 0;
            for (var i = 0; i < len; i++) v = (v << 8) | b[pos + i];
            return v;
        }

        public static byte[] Slice(byte[] b, int pos, int len)
        {
            var r = new byte[len];
            Buffer.BlockCopy(b, pos, r, 0, len);
            return r;
        }
    }

    /// <summary>Decodes BER bytes into SNMP data objects.</summary>
    public static class DataFactory
    {
        public static ISnmpData CreateSnmpData(byte[] buffer)
        {
            var pos = 0;
            return CreateSnmpData(buffer, ref pos, buffer.Length);
        }

        internal static ISnmpData CreateSnmpData(byte[] b, ref int pos, int end)
        {
            var tag = Ber.ReadHeader(b, ref pos, out var len, end);
            var start = pos;
            pos += len;
            switch ((SnmpType)tag)
            {
                case SnmpType.Integer32: return new Integer32((int)Ber.ReadSigned(b, start, len));
                case SnmpType.OctetString: return new OctetString(Ber.Slice(b, start, len));
                case SnmpType.Null: return new Null();
                case SnmpType.ObjectIdentifier: return new ObjectIdentifier(ObjectIdentifier.Decode(b, start, len));
                case SnmpType.IPAddress: return new IP(Ber.Slice(b, start, len));
                case SnmpType.Counter32: return new Counter32((uint)Ber.ReadUnsigned(b, start, len));
                case SnmpType.Gauge32: return new Gauge32((uint)Ber.ReadUnsigned(b, start, len));
                case SnmpType.TimeTicks: return new TimeTicks((uint)Ber.ReadUnsigned(b, start, len));
                case SnmpType.Opaque: return new Opaque(Ber.Slice(b, start, len));
                case SnmpType.Counter64: return new Counter64(Ber.ReadUnsigned(b, start, len));
                case SnmpType.NoSuchObject: return new NoSuchObject();
                case SnmpType.NoSuchInstance: return new NoSuchInstance();
                case SnmpType.EndOfMibView: return new EndOfMibView();
                case SnmpType.Sequence: return new Sequence(ReadItems(b, start, start + len));
                case SnmpType.GetRequestPdu:
                case SnmpType.GetNextRequestPdu:
                case SnmpType.ResponsePdu:
                case SnmpType.SetRequestPdu:
                case SnmpType.GetBulkRequestPdu:
                case SnmpType.InformRequestPdu:
                case SnmpType.TrapV2Pdu:
                case SnmpType.ReportPdu:
                    return Pdu.Decode((SnmpType)tag, ReadItems(b, start, start + len));
                // A TrapV1Pdu tag (0xA4) falls to this default and throws in this stub, while the
                // real DataFactory decodes it into a TrapV1Pdu; the same holds for any other tag
                // the library knows but this switch does not list.
                default:
                    throw new SnmpException(string.Format("unsupported BER tag 0x{0:X2}", tag));
            }
        }

        internal static List<ISnmpData> ReadItems(byte[] b, int pos, int end)
        {
            var items = new List<ISnmpData>();
            while (pos < end) items.Add(CreateSnmpData(b, ref pos, end));
            return items;
        }
    }

    public sealed class Sequence : ISnmpData
    {
        private readonly IList<ISnmpData> _items;
        public Sequence(IEnumerable<ISnmpData> items) { _items = items.ToList(); }
        public int Length => _items.Count;
        public ISnmpData this[int index] => _items[index];
        public SnmpType TypeCode => SnmpType.Sequence;
        public byte[] ToBytes() => Ber.Tlv(SnmpType.Sequence, _items.Select(i => i.ToBytes()));
        public override string ToString() => "SNMP SEQUENCE: count " + _items.Count;
    }

    public sealed class Integer32 : ISnmpData, IEquatable<Integer32>
    {
        public static readonly Integer32 Zero = new Integer32(0);
        private readonly int _value;
        public Integer32(int value) { _value = value; }
        public int ToInt32() => _value;
        public ErrorCode ToErrorCode() => (ErrorCode)_value;
        public SnmpType TypeCode => SnmpType.Integer32;
        public byte[] ToBytes() => Ber.Tlv((byte)SnmpType.Integer32, Ber.Signed(_value));
        public override string ToString() => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public bool Equals(Integer32 other) => !(other is null) && other._value == _value;
        public override bool Equals(object obj) => Equals(obj as Integer32);
        public override int GetHashCode() => _value;
        public static bool operator ==(Integer32 left, Integer32 right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(Integer32 left, Integer32 right) => !(left == right);
    }

    public sealed class OctetString : ISnmpData, IEquatable<OctetString>
    {
        public static readonly OctetString Empty = new OctetString(new byte[0]);
        public static Encoding DefaultEncoding { get; set; } = Encoding.UTF8;
        private readonly byte[] _raw;
        public OctetString(string content) : this(DefaultEncoding.GetBytes(content ?? string.Empty)) { }
        public OctetString(byte[] raw) { _raw = raw ?? throw new ArgumentNullException(nameof(raw)); }
        public byte[] GetRaw() => _raw;
        public SnmpType TypeCode => SnmpType.OctetString;
        public byte[] ToBytes() => Ber.Tlv((byte)SnmpType.OctetString, _raw);
        public override string ToString() => DefaultEncoding.GetString(_raw);
        public string ToHexString() => string.Concat(_raw.Select(b => b.ToString("X2")));
        public bool Equals(OctetString other) => !(other is null) && other._raw.SequenceEqual(_raw);
        public override bool Equals(object obj) => Equals(obj as OctetString);
        public override int GetHashCode() => _raw.Aggregate(17, (h, b) => h * 31 + b);
        public static bool operator ==(OctetString left, OctetString right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(OctetString left, OctetString right) => !(left == right);
    }

    public sealed class ObjectIdentifier : ISnmpData, IEquatable<ObjectIdentifier>, IComparable<ObjectIdentifier>, IComparable
    {
        private readonly uint[] _arcs;

        public ObjectIdentifier(string text)
            : this(ParseDotted(text)) { }

        public ObjectIdentifier(params uint[] arcs)
        {
            if (arcs == null) throw new ArgumentNullException(nameof(arcs));
            if (arcs.Length < 2) throw new ArgumentException("an object identifier has at least two arcs", nameof(arcs));
            _arcs = (uint[])arcs.Clone();
        }

        private static uint[] ParseDotted(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            var parts = text.Trim().TrimStart('.').Split('.');
            try { return parts.Select(p => uint.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); }
            catch (FormatException e) { throw new ArgumentException("invalid object identifier '" + text + "'", nameof(text), e); }
        }

        internal static uint[] Decode(byte[] b, int pos, int len)
        {
            var arcs = new List<uint>();
            ulong v = 0;
            for (var i = 0; i < len; i++)
            {
                v = (v << 7) | (uint)(b[pos + i] & 0x7F);
                if ((b[pos + i] & 0x80) != 0) continue;
                if (arcs.Count == 0)
                {
                    var first = v < 40 ? 0u : v < 80 ? 1u : 2u;
                    arcs.Add(first);
                    arcs.Add((uint)(v - first * 40));
                }
                else arcs.Add((uint)v);
                v = 0;
            }
            return arcs.ToArray();
        }

        public uint[] ToNumerical() => (uint[])_arcs.Clone();
        public SnmpType TypeCode => SnmpType.ObjectIdentifier;

        public byte[] ToBytes()
        {
            var content = new List<byte>();
            var values = new[] { (ulong)_arcs[0] * 40 + _arcs[1] }.Concat(_arcs.Skip(2).Select(a => (ulong)a));
            foreach (var value in values)
            {
                var chunk = new List<byte> { (byte)(value & 0x7F) };
                for (var v = value >> 7; v > 0; v >>= 7) chunk.Insert(0, (byte)(0x80 | (v & 0x7F)));
                content.AddRange(chunk);
            }
            return Ber.Tlv((byte)SnmpType.ObjectIdentifier, content.ToArray());
        }

        public override string ToString() => string.Join(".", _arcs.Select(a => a.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        public int CompareTo(ObjectIdentifier other)
        {
            if (other is null) return 1;
            for (var i = 0; i < Math.Min(_arcs.Length, other._arcs.Length); i++)
            {
                if (_arcs[i] != other._arcs[i]) return _arcs[i] < other._arcs[i] ? -1 : 1;
            }
            return _arcs.Length.CompareTo(other._arcs.Length);
        }

        public int CompareTo(object obj) => CompareTo(obj as ObjectIdentifier);
        public bool Equals(ObjectIdentifier other) => !(other is null) && _arcs.SequenceEqual(other._arcs);
        public override bool Equals(object obj) => Equals(obj as ObjectIdentifier);
        public override int GetHashCode() => _arcs.Aggregate(17, (h, a) => unchecked(h * 31 + (int)a));
        public static bool operator ==(ObjectIdentifier left, ObjectIdentifier right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ObjectIdentifier left, ObjectIdentifier right) => !(left == right);
        public static bool operator <(ObjectIdentifier left, ObjectIdentifier right) => left.CompareTo(right) < 0;
        public static bool operator >(ObjectIdentifier left, ObjectIdentifier right) => left.CompareTo(right) > 0;
    }

    public abstract class UnsignedData : ISnmpData
    {
        protected readonly ulong Value;
        protected UnsignedData(ulong value) { Value = value; }
        public abstract SnmpType TypeCode { get; }
        public byte[] ToBytes() => Ber.Tlv((byte)TypeCode, Ber.Unsigned(Value));
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public override bool Equals(object obj) => obj is UnsignedData o && o.TypeCode == TypeCode && o.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
    }

    public sealed class Counter32 : UnsignedData
    {
        public Counter32(uint value) : base(value) { }
        public uint ToUInt32() => (uint)Value;
        public override SnmpType TypeCode => SnmpType.Counter32;
    }

    public sealed class Gauge32 : UnsignedData
    {
        public Gauge32(uint value) : base(value) { }
        public uint ToUInt32() => (uint)Value;
        public override SnmpType TypeCode => SnmpType.Gauge32;
    }

    public sealed class TimeTicks : UnsignedData
    {
        public TimeTicks(uint value) : base(value) { }
        public uint ToUInt32() => (uint)Value;
        public TimeSpan ToTimeSpan() => TimeSpan.FromMilliseconds(Value * 10.0);
        public override SnmpType TypeCode => SnmpType.TimeTicks;
        public override string ToString() => ToTimeSpan().ToString();
    }

    public sealed class Counter64 : UnsignedData
    {
        public Counter64(ulong value) : base(value) { }
        public ulong ToUInt64() => Value;
        public override SnmpType TypeCode => SnmpType.Counter64;
    }

    public sealed class IP : ISnmpData
    {
        private readonly byte[] _raw;
        public IP(byte[] raw) { _raw = raw; }
        public IP(IPAddress address) : this(address.GetAddressBytes()) { }
        public IPAddress ToIPAddress() => new IPAddress(_raw);
        public SnmpType TypeCode => SnmpType.IPAddress;
        public byte[] ToBytes() => Ber.Tlv((byte)SnmpType.IPAddress, _raw);
        public override string ToString() => _raw.Length == 4 ? ToIPAddress().ToString() : BitConverter.ToString(_raw);
        public override bool Equals(object obj) => obj is IP o && o._raw.SequenceEqual(_raw);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public sealed class Opaque : ISnmpData
    {
        private readonly byte[] _raw;
        public Opaque(byte[] raw) { _raw = raw; }
        public byte[] GetRaw() => _raw;
        public SnmpType TypeCode => SnmpType.Opaque;
        public byte[] ToBytes() => Ber.Tlv((byte)SnmpType.Opaque, _raw);
        public override string ToString() => BitConverter.ToString(_raw);
    }

    /// <summary>Base of the value-less types (NULL and the v2 exceptions).</summary>
    public abstract class EmptyData : ISnmpData
    {
        public abstract SnmpType TypeCode { get; }
        public byte[] ToBytes() => new[] { (byte)TypeCode, (byte)0 };
        public override bool Equals(object obj) => obj is EmptyData o && o.TypeCode == TypeCode;
        public override int GetHashCode() => (int)TypeCode;
    }

    public sealed class Null : EmptyData { public override SnmpType TypeCode => SnmpType.Null; public override string ToString() => "Null"; }
    public sealed class NoSuchObject : EmptyData { public override SnmpType TypeCode => SnmpType.NoSuchObject; public override string ToString() => "NoSuchObject"; }
    public sealed class NoSuchInstance : EmptyData { public override SnmpType TypeCode => SnmpType.NoSuchInstance; public override string ToString() => "NoSuchInstance"; }
    public sealed class EndOfMibView : EmptyData { public override SnmpType TypeCode => SnmpType.EndOfMibView; public override string ToString() => "EndOfMibView"; }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new Null()) { }
        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Data = data ?? new Null();
        }
        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }
        internal byte[] ToBytes() => Ber.Tlv(SnmpType.Sequence, new[] { Id.ToBytes(), Data.ToBytes() });
        public override string ToString() => "Variable: Id: " + Id + "; Data: " + Data;
    }

    public interface ISnmpPdu : ISnmpData
    {
        Integer32 RequestId { get; }
        Integer32 ErrorStatus { get; }
        Integer32 ErrorIndex { get; }
        IList<Variable> Variables { get; }
    }

    /// <summary>The common PDU layout: request id, error status, error index, variable bindings.</summary>
    public abstract class Pdu : ISnmpPdu
    {
        protected Pdu(int requestId, ErrorCode errorStatus, int errorIndex, IList<Variable> variables)
        {
            RequestId = new Integer32(requestId);
            ErrorStatus = new Integer32((int)errorStatus);
            ErrorIndex = new Integer32(errorIndex);
            Variables = variables ?? new List<Variable>();
        }

        public Integer32 RequestId { get; }
        public Integer32 ErrorStatus { get; }
        public Integer32 ErrorIndex { get; }
        public IList<Variable> Variables { get; }
        public abstract SnmpType TypeCode { get; }

        public byte[] ToBytes() => Ber.Tlv(TypeCode, new[]
        {
            RequestId.ToBytes(), ErrorStatus.ToBytes(), ErrorIndex.ToBytes(),
            Ber.Tlv(SnmpType.Sequence, Variables.Select(v => v.ToBytes())),
        });

        public override string ToString() => TypeCode + " request id " + RequestId + ", " + Variables.Count + " variable(s)";

        internal static ISnmpPdu Decode(SnmpType type, IList<ISnmpData> items)
        {
            if (items.Count != 4 || !(items[3] is Sequence bindings)) throw new SnmpException("invalid PDU");
            var variables = new List<Variable>();
            for (var i = 0; i < bindings.Length; i++)
            {
                if (!(bindings[i] is Sequence vb) || vb.Length != 2 || !(vb[0] is ObjectIdentifier id)) throw new SnmpException("invalid variable binding");
                variables.Add(new Variable(id, vb[1]));
            }
            var requestId = ((Integer32)items[0]).ToInt32();
            var status = ((Integer32)items[1]).ToErrorCode();
            var index = ((Integer32)items[2]).ToInt32();
            switch (type)
            {
                case SnmpType.GetRequestPdu: return new GetRequestPdu(requestId, variables);
                case SnmpType.GetNextRequestPdu: return new GetNextRequestPdu(requestId, variables);
                case SnmpType.ResponsePdu: return new ResponsePdu(requestId, status, index, variables);
                case SnmpType.ReportPdu: return new ReportPdu(requestId, status, index, variables);
                default: return new GenericPdu(type, requestId, status, index, variables);
            }
        }
    }

    public sealed class GetRequestPdu : Pdu
    {
        public GetRequestPdu(int requestId, IList<Variable> variables) : base(requestId, ErrorCode.NoError, 0, variables) { }
        public override SnmpType TypeCode => SnmpType.GetRequestPdu;
    }

    public sealed class GetNextRequestPdu : Pdu
    {
        public GetNextRequestPdu(int requestId, IList<Variable> variables) : base(requestId, ErrorCode.NoError, 0, variables) { }
        public override SnmpType TypeCode => SnmpType.GetNextRequestPdu;
    }

    public sealed class ResponsePdu : Pdu
    {
        public ResponsePdu(int requestId, ErrorCode errorStatus, int errorIndex, IList<Variable> variables) : base(requestId, errorStatus, errorIndex, variables) { }
        public override SnmpType TypeCode => SnmpType.ResponsePdu;
    }

    public sealed class ReportPdu : Pdu
    {
        public ReportPdu(int requestId, ErrorCode errorStatus, int errorIndex, IList<Variable> variables) : base(requestId, errorStatus, errorIndex, variables) { }
        public override SnmpType TypeCode => SnmpType.ReportPdu;
    }

    internal sealed class GenericPdu : Pdu
    {
        private readonly SnmpType _type;
        public GenericPdu(SnmpType type, int requestId, ErrorCode errorStatus, int errorIndex, IList<Variable> variables) : base(requestId, errorStatus, errorIndex, variables) { _type = type; }
        public override SnmpType TypeCode => _type;
    }

    [Flags]
    public enum Levels { None = 0, Authentication = 1, Privacy = 2, Reportable = 4 }

    /// <summary>The v3 message header (msgGlobalData).</summary>
    public sealed class Header
    {
        public static readonly Header Empty = new Header(null, null, Levels.None);
        private const int UserBasedSecurityModel = 3;

        public Header(Integer32 messageId, Integer32 maxMessageSize, Levels securityLevel)
        {
            MessageIdData = messageId;
            MaxSizeData = maxMessageSize;
            SecurityLevel = securityLevel;
        }

        internal Integer32 MessageIdData { get; }
        internal Integer32 MaxSizeData { get; }
        public int MessageId => MessageIdData?.ToInt32() ?? 0;
        public int MaxSize => MaxSizeData?.ToInt32() ?? int.MaxValue;
        public Levels SecurityLevel { get; }

        internal byte[] ToBytes() => Ber.Tlv(SnmpType.Sequence, new[]
        {
            MessageIdData.ToBytes(), MaxSizeData.ToBytes(),
            new OctetString(new[] { (byte)SecurityLevel }).ToBytes(), new Integer32(UserBasedSecurityModel).ToBytes(),
        });
    }

    /// <summary>The scoped PDU: context engine id, context name and the PDU.</summary>
    public sealed class Scope
    {
        public Scope(ISnmpPdu pdu) : this(OctetString.Empty, OctetString.Empty, pdu) { }

        public Scope(OctetString contextEngineId, OctetString contextName, ISnmpPdu pdu)
        {
            ContextEngineId = contextEngineId ?? OctetString.Empty;
            ContextName = contextName ?? OctetString.Empty;
            Pdu = pdu;
        }

        public OctetString ContextEngineId { get; }
        public OctetString ContextName { get; }
        public ISnmpPdu Pdu { get; }

        internal byte[] ToBytes() => Ber.Tlv(SnmpType.Sequence, new[] { ContextEngineId.ToBytes(), ContextName.ToBytes(), Pdu.ToBytes() });
    }

    /// <summary>USM security parameters; for v1/v2c only the user name (the community) is set.</summary>
    public sealed class SecurityParameters
    {
        public SecurityParameters(OctetString engineId, Integer32 engineBoots, Integer32 engineTime, OctetString userName, OctetString authenticationParameters, OctetString privacyParameters)
        {
            EngineId = engineId ?? OctetString.Empty;
            EngineBoots = engineBoots ?? Integer32.Zero;
            EngineTime = engineTime ?? Integer32.Zero;
            UserName = userName ?? OctetString.Empty;
            AuthenticationParameters = authenticationParameters ?? OctetString.Empty;
            PrivacyParameters = privacyParameters ?? OctetString.Empty;
        }

        public static SecurityParameters Create(OctetString userName) => new SecurityParameters(null, null, null, userName, null, null);

        public OctetString EngineId { get; }
        public Integer32 EngineBoots { get; }
        public Integer32 EngineTime { get; }
        public OctetString UserName { get; }
        public OctetString AuthenticationParameters { get; }
        public OctetString PrivacyParameters { get; }

        internal SecurityParameters WithAuthentication(OctetString authenticationParameters)
            => new SecurityParameters(EngineId, EngineBoots, EngineTime, UserName, authenticationParameters, PrivacyParameters);

        internal byte[] ToBytes() => new OctetString(Ber.Tlv(SnmpType.Sequence, new[]
        {
            EngineId.ToBytes(), EngineBoots.ToBytes(), EngineTime.ToBytes(), UserName.ToBytes(), AuthenticationParameters.ToBytes(), PrivacyParameters.ToBytes(),
        })).ToBytes();
    }
}
