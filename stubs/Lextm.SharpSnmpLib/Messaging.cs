// Stand-in for Lextm.SharpSnmpLib.Messaging: v1/v2c/v3 message encoding and parsing (USM authentication and privacy), UDP request/response.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    public interface ISnmpMessage
    {
        VersionCode Version { get; }
        Header Header { get; }
        SecurityParameters Parameters { get; }
        Scope Scope { get; }
        IPrivacyProvider Privacy { get; }
        byte[] ToBytes();
    }

    /// <summary>Shared encoding of all messages. A parsed message keeps the bytes it came from.</summary>
    public abstract class SnmpMessageBase : ISnmpMessage
    {
        private byte[] _bytes;

        protected SnmpMessageBase(VersionCode version, Header header, SecurityParameters parameters, Scope scope, IPrivacyProvider privacy, byte[] bytes)
        {
            Version = version;
            Header = header ?? Header.Empty;
            Parameters = parameters;
            Scope = scope;
            Privacy = privacy ?? new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
            _bytes = bytes;
        }

        /// <summary>A v1/v2c message: the community travels as the user name.</summary>
        protected SnmpMessageBase(VersionCode version, OctetString community, ISnmpPdu pdu)
            : this(version, Header.Empty, SecurityParameters.Create(community), new Scope(pdu), null, null)
        {
            if (version == VersionCode.V3) throw new ArgumentException("use the v3 constructor for SNMP v3", nameof(version));
        }

        /// <summary>A v3 request built from the engine data of a discovery report.</summary>
        protected static void BuildV3(int messageId, OctetString userName, OctetString contextName, ISnmpPdu pdu, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report,
            out Header header, out SecurityParameters parameters, out Scope scope)
        {
            if (privacy == null) throw new ArgumentNullException(nameof(privacy));
            var auth = privacy.AuthenticationProvider;
            var level = Levels.Reportable;
            if (auth.DigestLength > 0) level |= Levels.Authentication;
            if (!(privacy is DefaultPrivacyProvider)) level |= Levels.Privacy;
            header = new Header(new Integer32(messageId), new Integer32(maxMessageSize), level);
            var engine = report?.Parameters;
            parameters = new SecurityParameters(engine?.EngineId, engine?.EngineBoots, engine?.EngineTime, userName,
                new OctetString(new byte[auth.DigestLength]), privacy.Salt);
            scope = new Scope(report?.Scope?.ContextEngineId ?? engine?.EngineId, contextName, pdu);
        }

        public VersionCode Version { get; }
        public Header Header { get; }
        public SecurityParameters Parameters { get; protected set; }
        public Scope Scope { get; }
        public IPrivacyProvider Privacy { get; }

        public byte[] ToBytes()
        {
            return _bytes ?? (_bytes = Encode());
        }

        private byte[] Encode()
        {
            var version = new Integer32((int)Version).ToBytes();
            if (Version != VersionCode.V3)
            {
                return Ber.Tlv(SnmpType.Sequence, new[] { version, Parameters.UserName.ToBytes(), Scope.Pdu.ToBytes() });
            }

            var scoped = Scope.ToBytes();
            if ((Header.SecurityLevel & Levels.Privacy) != 0)
            {
                scoped = new OctetString(Privacy.Encrypt(scoped, Parameters)).ToBytes();
            }

            var auth = Privacy.AuthenticationProvider;
            var authenticate = (Header.SecurityLevel & Levels.Authentication) != 0;
            var parameters = authenticate ? Parameters.WithAuthentication(new OctetString(new byte[auth.DigestLength])) : Parameters;
            var bytes = Ber.Tlv(SnmpType.Sequence, new[] { version, Header.ToBytes(), parameters.ToBytes(), scoped });
            if (authenticate)
            {
                var hash = auth.ComputeHash(bytes, Parameters.EngineId);
                MessageFactory.LocateAuthenticationParameters(bytes, out var offset, out var length);
                Buffer.BlockCopy(hash, 0, bytes, offset, length);
                Parameters = Parameters.WithAuthentication(new OctetString(hash));
            }
            return bytes;
        }

        public override string ToString() => GetType().Name + " " + Version + ", " + Scope?.Pdu;
    }

    public sealed class GetRequestMessage : SnmpMessageBase
    {
        public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(version, community, new GetRequestPdu(requestId, variables)) { }

        public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
            : this(Build(messageId, userName, contextName, new GetRequestPdu(requestId, variables), privacy, maxMessageSize, report), version, privacy) { }

        public GetRequestMessage(VersionCode version, Header header, SecurityParameters parameters, Scope scope, IPrivacyProvider privacy, byte[] length)
            : base(version, header, parameters, scope, privacy, length) { }

        private GetRequestMessage(Tuple<Header, SecurityParameters, Scope> parts, VersionCode version, IPrivacyProvider privacy)
            : base(version, parts.Item1, parts.Item2, parts.Item3, privacy, null) { }

        internal static Tuple<Header, SecurityParameters, Scope> Build(int messageId, OctetString userName, OctetString contextName, ISnmpPdu pdu, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
        {
            BuildV3(messageId, userName, contextName, pdu, privacy, maxMessageSize, report, out var header, out var parameters, out var scope);
            return Tuple.Create(header, parameters, scope);
        }
    }

    public sealed class GetNextRequestMessage : SnmpMessageBase
    {
        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(version, community, new GetNextRequestPdu(requestId, variables)) { }

        public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
            : this(GetRequestMessage.Build(messageId, userName, contextName, new GetNextRequestPdu(requestId, variables), privacy, maxMessageSize, report), version, privacy) { }

        public GetNextRequestMessage(VersionCode version, Header header, SecurityParameters parameters, Scope scope, IPrivacyProvider privacy, byte[] length)
            : base(version, header, parameters, scope, privacy, length) { }

        private GetNextRequestMessage(Tuple<Header, SecurityParameters, Scope> parts, VersionCode version, IPrivacyProvider privacy)
            : base(version, parts.Item1, parts.Item2, parts.Item3, privacy, null) { }
    }

    public sealed class ResponseMessage : SnmpMessageBase
    {
        public ResponseMessage(int requestId, VersionCode version, OctetString community, ErrorCode error, int index, IList<Variable> variables)
            : base(version, community, new ResponsePdu(requestId, error, index, variables)) { }

        public ResponseMessage(VersionCode version, Header header, SecurityParameters parameters, Scope scope, IPrivacyProvider privacy, bool needAuthentication, byte[] length)
            : base(version, needAuthentication ? header : new Header(header.MessageIdData, header.MaxSizeData, header.SecurityLevel & ~Levels.Authentication & ~Levels.Privacy & ~Levels.Reportable),
                   parameters, scope, privacy, length) { }
    }

    public sealed class ReportMessage : SnmpMessageBase
    {
        public ReportMessage(VersionCode version, Header header, SecurityParameters parameters, Scope scope, IPrivacyProvider privacy, byte[] length)
            : base(version, new Header(header.MessageIdData, header.MaxSizeData, header.SecurityLevel & ~Levels.Reportable), parameters, scope, privacy, length) { }
    }

    /// <summary>A v3 message that could not be decoded (unknown user, or authentication/decryption failed); only its header and security parameters are known.</summary>
    public sealed class MalformedMessage : SnmpMessageBase
    {
        public MalformedMessage(int messageId, OctetString user, byte[] bytes)
            : base(VersionCode.V3, new Header(new Integer32(messageId), new Integer32(Messenger.MaxMessageSize), Levels.None),
                   SecurityParameters.Create(user), new Scope(new ResponsePdu(messageId, ErrorCode.GenError, 0, new List<Variable>())), null, bytes) { }
    }

    /// <summary>The engine discovery request of RFC 3414 4: an unauthenticated, empty v3 request.</summary>
    public sealed class Discovery
    {
        private readonly ISnmpMessage _discovery;

        public Discovery(int messageId, int requestId, int maxMessageSize) : this(messageId, requestId, maxMessageSize, SnmpType.GetRequestPdu) { }

        public Discovery(int messageId, int requestId, int maxMessageSize, SnmpType type)
        {
            var header = new Header(new Integer32(messageId), new Integer32(maxMessageSize), Levels.Reportable);
            var parameters = new SecurityParameters(null, null, null, null, null, null);
            var variables = new List<Variable>();
            ISnmpPdu pdu;
            switch (type)
            {
                case SnmpType.GetRequestPdu: pdu = new GetRequestPdu(requestId, variables); break;
                case SnmpType.GetNextRequestPdu: pdu = new GetNextRequestPdu(requestId, variables); break;
                default: throw new ArgumentException("unsupported discovery PDU " + type, nameof(type));
            }
            _discovery = type == SnmpType.GetRequestPdu
                ? (ISnmpMessage)new GetRequestMessage(VersionCode.V3, header, parameters, new Scope(pdu), null, null)
                : new GetNextRequestMessage(VersionCode.V3, header, parameters, new Scope(pdu), null, null);
        }

        public byte[] ToBytes() => _discovery.ToBytes();
    }

    public static class MessageFactory
    {
        public static IList<ISnmpMessage> ParseMessages(byte[] buffer, int index, int length, UserRegistry registry)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            var bytes = Ber.Slice(buffer, index, length);
            var result = new List<ISnmpMessage>();
            var pos = 0;
            while (pos < bytes.Length)
            {
                var start = pos;
                Ber.ReadHeader(bytes, ref pos, out var len, bytes.Length);
                pos += len;
                result.Add(ParseMessage(Ber.Slice(bytes, start, pos - start), registry));
            }
            return result;
        }

        private static ISnmpMessage ParseMessage(byte[] bytes, UserRegistry registry)
        {
            var pos = 0;
            if (Ber.ReadHeader(bytes, ref pos, out var len, bytes.Length) != (byte)SnmpType.Sequence) throw new SnmpException("not an SNMP message");
            var end = pos + len;
            var version = (VersionCode)((Integer32)DataFactory.CreateSnmpData(bytes, ref pos, end)).ToInt32();
            if (version != VersionCode.V3)
            {
                var community = (OctetString)DataFactory.CreateSnmpData(bytes, ref pos, end);
                var pdu = DataFactory.CreateSnmpData(bytes, ref pos, end) as ISnmpPdu ?? throw new SnmpException("invalid PDU");
                return Create(version, Header.Empty, SecurityParameters.Create(community), new Scope(pdu), null, bytes);
            }

            var header = (Sequence)DataFactory.CreateSnmpData(bytes, ref pos, end);
            var messageId = (Integer32)header[0];
            var flags = (Levels)((OctetString)header[2]).GetRaw().FirstOrDefault();
            var spBytes = ((OctetString)DataFactory.CreateSnmpData(bytes, ref pos, end)).GetRaw();
            var sp = (Sequence)DataFactory.CreateSnmpData(spBytes);
            var parameters = new SecurityParameters((OctetString)sp[0], (Integer32)sp[1], (Integer32)sp[2], (OctetString)sp[3], (OctetString)sp[4], (OctetString)sp[5]);
            var privacy = registry.Find(parameters.UserName);
            if (privacy == null && (flags & (Levels.Authentication | Levels.Privacy)) == 0)
            {
                privacy = new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
            }
            if (privacy == null)
            {
                return new MalformedMessage(messageId.ToInt32(), parameters.UserName, bytes);
            }

            if ((flags & Levels.Authentication) != 0)
            {
                if (privacy.AuthenticationProvider.DigestLength == 0) return new MalformedMessage(messageId.ToInt32(), parameters.UserName, bytes);
                LocateAuthenticationParameters(bytes, out var offset, out var length);
                var copy = (byte[])bytes.Clone();
                Array.Clear(copy, offset, length);
                var expected = privacy.AuthenticationProvider.ComputeHash(copy, parameters.EngineId);
                if (!expected.SequenceEqual(parameters.AuthenticationParameters.GetRaw()))
                {
                    throw new SnmpException("invalid message authentication code");
                }
            }

            var scopeData = DataFactory.CreateSnmpData(bytes, ref pos, end);
            if ((flags & Levels.Privacy) != 0)
            {
                if (privacy is DefaultPrivacyProvider) return new MalformedMessage(messageId.ToInt32(), parameters.UserName, bytes);
                var clear = privacy.Decrypt(((OctetString)scopeData).GetRaw(), parameters);
                var p = 0;
                scopeData = DataFactory.CreateSnmpData(clear, ref p, clear.Length);
            }
            var scoped = (Sequence)scopeData;
            var scope = new Scope((OctetString)scoped[0], (OctetString)scoped[1], (ISnmpPdu)scoped[2]);
            return Create(version, new Header(messageId, (Integer32)header[1], flags), parameters, scope, privacy, bytes);
        }

        private static ISnmpMessage Create(VersionCode version, Header header, SecurityParameters parameters, Scope scope, IPrivacyProvider privacy, byte[] bytes)
        {
            switch (scope.Pdu.TypeCode)
            {
                case SnmpType.GetRequestPdu: return new GetRequestMessage(version, header, parameters, scope, privacy, bytes);
                case SnmpType.GetNextRequestPdu: return new GetNextRequestMessage(version, header, parameters, scope, privacy, bytes);
                case SnmpType.ResponsePdu: return new ResponseMessage(version, header, parameters, scope, privacy, true, bytes);
                case SnmpType.ReportPdu: return new ReportMessage(version, header, parameters, scope, privacy, bytes);
                // SetRequest, GetBulkRequest, InformRequest and TrapV2 PDUs end here with an
                // SnmpException in this stub, while the real MessageFactory turns them into
                // SetRequestMessage, GetBulkRequestMessage, InformRequestMessage and
                // TrapV2Message.
                default: throw new SnmpException("unsupported PDU type " + scope.Pdu.TypeCode);
            }
        }

        /// <summary>Finds the msgAuthenticationParameters content inside an encoded v3 message.</summary>
        internal static void LocateAuthenticationParameters(byte[] bytes, out int offset, out int length)
        {
            var pos = 0;
            Ber.ReadHeader(bytes, ref pos, out var len, bytes.Length);
            var end = pos + len;
            for (var i = 0; i < 2; i++) { Ber.ReadHeader(bytes, ref pos, out len, end); pos += len; } // version, header
            Ber.ReadHeader(bytes, ref pos, out len, end); // security parameters octet string
            Ber.ReadHeader(bytes, ref pos, out len, end); // its sequence
            for (var i = 0; i < 4; i++) { Ber.ReadHeader(bytes, ref pos, out len, end); pos += len; } // engine id, boots, time, user
            Ber.ReadHeader(bytes, ref pos, out length, end);
            offset = pos;
        }
    }

    /// <summary>
    /// Only MaxMessageSize is present in this stub; the real Messenger also offers the static Get,
    /// Set and walk helpers.
    /// </summary>
    public static class Messenger
    {
        public static int MaxMessageSize { get; set; } = 65507;
    }

    /// <summary>Thread-safe id sequence that wraps from max back to min.</summary>
    public sealed class NumberGenerator
    {
        private readonly int _min;
        private readonly int _max;
        private int _salt;
        private readonly object _lock = new object();

        public NumberGenerator(int min, int max)
        {
            if (max < min) throw new ArgumentException("max must not be less than min");
            _min = min;
            _max = max;
            _salt = min;
        }

        public int NextId
        {
            get
            {
                lock (_lock)
                {
                    var id = _salt;
                    _salt = _salt == _max ? _min : _salt + 1;
                    return id;
                }
            }
        }
    }

    public class OperationException : SnmpException
    {
        public OperationException(string message) : base(message) { }
        public IPAddress Agent { get; set; }
    }

    public sealed class ErrorException : OperationException
    {
        public ErrorException(string message) : base(message) { }
        public ISnmpMessage Body { get; private set; }
        public static ErrorException Create(string message, IPAddress agent, ISnmpMessage body)
            => new ErrorException(message) { Agent = agent, Body = body };
    }

    public sealed class TimeoutException : OperationException
    {
        public TimeoutException(string message) : base(message) { }
        public int Timeout { get; set; }
        public static TimeoutException Create(IPAddress agent, int timeout)
            => new TimeoutException("request timed out after " + timeout + "-ms.") { Agent = agent, Timeout = timeout };
    }

    public interface IListenerBinding
    {
        void SendResponse(ISnmpMessage response, EndPoint receiver);
        IPEndPoint Endpoint { get; }
    }

    public static class SnmpMessageExtension
    {
        public static ISnmpPdu Pdu(this ISnmpMessage message) => message.Scope.Pdu;

        public static int RequestId(this ISnmpMessage message) => message.Pdu().RequestId.ToInt32();

        public static int MessageId(this ISnmpMessage message)
            => message.Version == VersionCode.V3 ? message.Header.MessageId : message.RequestId();

        public static IList<Variable> Variables(this ISnmpMessage message) => message.Pdu().Variables;

        public static Socket GetSocket(this EndPoint endpoint)
            => new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

        /// <summary>Sends the request and waits for the answer with the same message id; other datagrams are dropped.</summary>
        public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver, Socket udpSocket)
        {
            var registry = new UserRegistry();
            if (request.Version == VersionCode.V3 && request.Parameters.UserName != OctetString.Empty)
            {
                registry.Add(request.Parameters.UserName, request.Privacy);
            }
            return request.GetResponse(timeout, receiver, registry, udpSocket);
        }

        public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver, UserRegistry registry, Socket udpSocket)
        {
            if (udpSocket == null) throw new ArgumentNullException(nameof(udpSocket));
            var bytes = request.ToBytes();
            udpSocket.SendTo(bytes, receiver);
            var buffer = new byte[65536];
            var deadline = Environment.TickCount + timeout;
            while (true)
            {
                var remaining = deadline - Environment.TickCount;
                if (remaining <= 0 || !udpSocket.Poll(remaining * 1000, SelectMode.SelectRead))
                {
                    throw TimeoutException.Create(receiver.Address, timeout);
                }
                EndPoint from = new IPEndPoint(receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int count;
                try
                {
                    count = udpSocket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue;
                }
                var response = MessageFactory.ParseMessages(buffer, 0, count, registry)[0];
                // A datagram with another message id is dropped here and the wait goes on until
                // the deadline, while the real GetResponse throws an OperationException for a
                // wrong response sequence; this stub also returns any matching PDU type, where the
                // real one accepts only Response and Report.
                if (response.MessageId() == request.MessageId())
                {
                    return response;
                }
            }
        }
    }
}
