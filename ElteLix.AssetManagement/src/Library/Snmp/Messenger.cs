/*
 * Sends SNMP Get, GetNext, table and subtree-walk requests to one endpoint and hands back the
 * variables the agent returned. Most calls take a UDP socket from UdpSocketPool, put it back after
 * success and close it after failure. GetInternal may swap in a new socket when it retries after a
 * timeout. Requests pass through the replaceable RequestResponse transport, except Walk, which
 * uses its own socket and GetResponse directly. Message ids come from one shared static counter.
 * Each exchange is traced to instrumentation and the log. Any community string is masked before it
 * is logged.
 */
using ElteLix.AssetManagement.Library.ExtensionMethods;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Snmp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ElteLix.AssetManagement.Library.Instrumentation;
using System.Diagnostics.CodeAnalysis;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public static partial class Messenger
    {
        /// <summary>
        /// Shared by every request built in this class, so message ids from GetNextMessageId, the
        /// Create*RequestMessage helpers and Walk all come from one sequence.
        /// </summary>
        private static NumberGenerator RequestCounter = new NumberGenerator(1, int.MaxValue);
        /// <summary>
        /// Puts each logged variable on its own line, indented by four spaces under the header
        /// line.
        /// </summary>
        private static readonly string MessageLoggingDelimiter = Environment.NewLine + "    ";
        /// <summary>
        /// Goes where the community would appear after the endpoint in trace text, so the real
        /// community string never reaches the log.
        /// </summary>
        private const string MaskedCommunity = "****";

        /// <summary>
        /// The trailing dot means only OIDs below this node pass the ordinal StartsWith test in
        /// ResponseHasUsmError.
        /// </summary>
        internal static string UsmStatsRoot = "1.3.6.1.6.3.15.1.1.";
        /// <summary>
        /// Scalar instances (ending in .0) of the counters under UsmStatsRoot. A V3 agent reports
        /// one of these as the first variable when it rejects a request, and ResponseHasUsmError
        /// maps each one to its field name.
        /// </summary>
        internal static readonly ObjectIdentifier UsmUnsupportedSecLevels = new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 6, 3, 15, 1, 1, 1, 0 });
        internal static readonly ObjectIdentifier UsmNotInTimeWindows = new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 6, 3, 15, 1, 1, 2, 0 });
        internal static readonly ObjectIdentifier UsmUnknownUsername = new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 6, 3, 15, 1, 1, 3, 0 });
        internal static readonly ObjectIdentifier UsmUnknownEngineIDs = new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 6, 3, 15, 1, 1, 4, 0 });
        internal static readonly ObjectIdentifier UsmWrongDigests = new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 6, 3, 15, 1, 1, 5, 0 });
        internal static readonly ObjectIdentifier UsmDecryptionErrors = new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 6, 3, 15, 1, 1, 6, 0 });

        /// <summary>
        /// Installs the default transport. Because the property has a public setter, any caller can
        /// replace it for every later request.
        /// </summary>
        static Messenger()
        {
            RequestResponse = new DefaultRequestResponse();
        }

        /// <summary>
        /// Every call uses up a counter value, so two calls in a row (as in Discover) give two
        /// different ids.
        /// </summary>
        public static int GetNextMessageId()
        {
            return RequestCounter.NextId;
        }

        /// <summary>
        /// Takes out the variable the agent blamed. ErrorIndex is 1-based. For example, with three
        /// variables and errorIndex 2, Take(1) keeps the first and Skip(2) keeps the third. A
        /// single-variable list always becomes empty, whatever the index. An index outside 1..Count
        /// throws, and that exception is logged and rethrown.
        /// </summary>
        private static IList<Variable> NoSuchNameError(IList<Variable> variables, int errorIndex)
        {
            try
            {
                if (variables.Count == 1)
                {
                    return Enumerable.Empty<Variable>().ToList();
                }
                if (errorIndex >= 1 && errorIndex <= variables.Count)
                {
                    Logger.LogVerbose(@"[Messenger] (NoSuchNameError) Removing object identifier @ index {0}",
                                                                        variables[errorIndex - 1].Id.ToString(), errorIndex);
                    var retValue = new List<Variable>(variables.Take(errorIndex - 1));
                    retValue.AddRange(variables.Skip(errorIndex));
                    return retValue;
                }
                throw new ErrorException(string.Format("Error index of {0} not in range {1} - {2}", errorIndex, 1, variables.Count));
            }
            catch (Exception x)
            {
                Logger.LogError(x, @"[Messenger] (NoSuchNameError)");
                throw;
            }
        }

        /// <summary>
        /// Keeps the variables together with the message they came from. Get needs the message to
        /// check for a V3 report and to reuse a ReportMessage as discovery data. Empty() carries a
        /// null message.
        /// </summary>
        private class WrappedResponse
        {
            public static WrappedResponse Empty()
            {
                return new WrappedResponse(Enumerable.Empty<Variable>().ToList(), null);
            }
            public WrappedResponse(IList<Variable> variables, ISnmpMessage resultMessage)
            {
                Variables = variables;
                ResultMessage = resultMessage;
            }

            public IList<Variable> Variables { get; }
            public ISnmpMessage ResultMessage { get; }
        }

        /// <summary>
        /// Sends the request until the agent answers with NoError. Each NoSuchName reply drops one
        /// variable and sends again without using up a retry. Each timeout uses up one retry and
        /// swaps the socket. Any other error status throws ErrorException. A
        /// System.TimeoutException is rethrown without the extra error log; every other exception
        /// is logged with the endpoint and rethrown.
        /// </summary>
        private static WrappedResponse GetInternal(ISnmpProtocolConfiguration snmpProtocolConfiguration, Func<IPEndPoint, ReportMessage, IList<Variable>, ISnmpMessage> CreateMessageFunc, IPEndPoint endpoint, ReportMessage discoveryData, IList<Variable> variables, int timeout, int retryCount, ref Socket socket, IInstrumentation instrumentation)
        {
            try
            {
                // A retry count of zero or less still gives one attempt.
                retryCount = Math.Max(retryCount, 1);
                var initialRetryCount = retryCount;

                while (retryCount > 0)
                {
                    // Checked on every pass because NoSuchName pruning can remove the last
                    // variable; then an empty result is returned and no request is sent.
                    if (variables.Count == 0)
                    {
                        return WrappedResponse.Empty();
                    }

                    try
                    {
                        // Rebuilt on every pass so the request reflects any variables pruned on an
                        // earlier pass.
                        var request = CreateMessageFunc.Invoke(endpoint, discoveryData, variables);
                        TraceRequestDetails(endpoint, socket, request, instrumentation);
                        var response = RequestResponse.GetResponse(request, timeout, endpoint, socket, snmpProtocolConfiguration);
                        TraceResponseDetails(endpoint, socket, response, instrumentation);
                        var identifier = response.Pdu().ErrorStatus.ToErrorCode();
                        if (identifier == ErrorCode.NoError)
                        {
                            return new WrappedResponse(response.Pdu().Variables, response);
                        }
                        if (identifier == ErrorCode.NoSuchName)
                        {
                            variables = NoSuchNameError(variables, response.Pdu().ErrorIndex.ToInt32());
                        }
                        else
                        {
                            throw ErrorException.Create(
                                string.Format(CultureInfo.CurrentCulture, "Error in response: {0}", identifier),
                                endpoint.Address,
                                response);
                        }
                    }
                    catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
                    {
                        instrumentation.IfNotNull(i => i.Report("Requests timed out"));
                        // With retryCount 3 there are three attempts. The third timeout brings the
                        // count to 0 and throws a message saying "3 at {timeout}ms each". After
                        // the first timeout, the logged retry number is 3 - 2 = 1.
                        if (--retryCount == 0)
                        {
                            throw new System.TimeoutException(
                                string.Format(CultureInfo.CurrentCulture, "Exceeded number of retries waiting for response ({0} at {1}ms each).", initialRetryCount, timeout));
                        }
                        instrumentation.IfNotNull(i => i.Report("Requests retried"));
                        Logger.Log("[Messenger] (Get) Request timeout {0}. Retry:{1}", endpoint, initialRetryCount - retryCount);
                        // Because the socket is passed by ref, the caller's variable now holds the
                        // new socket. Get then pools or closes that one, not the socket closed
                        // here.
                        UdpSocketPool.CloseSocketNoThrow(socket);
                        socket = UdpSocketPool.Instance.GetSocket(endpoint);
                    }
                }
            }
            catch (System.TimeoutException)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.LogError(@"[Messenger] (Get) Failed to get or interpret response from '{0}'. {1}", endpoint, e.Message);
                throw;
            }
            return WrappedResponse.Empty();
        }

        /// <summary>
        /// Runs GetInternal once. If the configuration's ShouldRetryQuery accepts the returned
        /// variables, it runs again with discovery data: the returned ReportMessage if there is
        /// one, otherwise a fresh Discover call, which uses its own pooled socket. The second run
        /// starts again from the variables passed in, not the pruned list. Any exception closes the
        /// current socket and is rethrown.
        /// </summary>
        private static WrappedResponse Get(ISnmpProtocolConfiguration snmpProtocolConfiguration, Func<IPEndPoint, ReportMessage, IList<Variable>, ISnmpMessage> CreateMessageFunc, IPEndPoint endpoint, ReportMessage discoveryData, IList<Variable> variables, int timeout, int retryCount, IInstrumentation instrumentation)
        {
            var socket = UdpSocketPool.Instance.GetSocket(endpoint);
            try
            {
                var resultMessage = GetInternal(snmpProtocolConfiguration, CreateMessageFunc, endpoint, discoveryData, variables, timeout, retryCount, ref socket, instrumentation);
                if(snmpProtocolConfiguration.ShouldRetryQuery(resultMessage.Variables))
                {
                    var newDiscoverResult = resultMessage.ResultMessage is ReportMessage ? resultMessage.ResultMessage as ReportMessage : Messenger.Discover(endpoint, timeout, snmpProtocolConfiguration);
                    resultMessage = GetInternal(snmpProtocolConfiguration, CreateMessageFunc, endpoint, newDiscoverResult, variables, timeout, retryCount, ref socket, instrumentation);
                }
                UdpSocketPool.Instance.PoolSocket(socket, endpoint);
                // The socket is already back in the pool at this point, so a USM error only
                // empties the variable list; the ResultMessage is still returned.
                if(ResponseHasUsmError(resultMessage, out string error))
                {
                    Logger.Log("[Messenger] (Get) V3 security error " + error + " detected. Clear result variables.");
                    resultMessage.Variables.Clear();
                }
                return resultMessage;
            }
            catch
            {
                UdpSocketPool.CloseSocketNoThrow(socket);
                throw;
            }
        }

        /// <summary>
        /// Looks only at the first variable, and only for V3 messages. For example, a first id of
        /// 1.3.6.1.6.3.15.1.1.2.0 gives "UsmNotInTimeWindows". An id below the root that matches no
        /// field, such as ...15.1.1.7.0, gives "UsmError " followed by the id.
        /// </summary>
        private static bool ResponseHasUsmError(WrappedResponse response, out string error)
        {
            error = null;
            var id = response.Variables?.FirstOrDefault()?.Id;
            if (response != null && response.ResultMessage?.Version == VersionCode.V3 && id != null && id.ToString().StartsWith(UsmStatsRoot, StringComparison.Ordinal))
            {
                if (id == UsmUnsupportedSecLevels)
                {
                    error = nameof(UsmUnsupportedSecLevels);
                }
                else if (id == UsmNotInTimeWindows)
                {
                    error = nameof(UsmNotInTimeWindows);
                }
                else if (id == UsmUnknownUsername)
                {
                    error = nameof(UsmUnknownUsername);
                }
                else if (id == UsmUnknownEngineIDs)
                {
                    error = nameof(UsmUnknownEngineIDs);
                }
                else if (id == UsmWrongDigests)
                {
                    error = nameof(UsmWrongDigests);
                }
                else if (id == UsmDecryptionErrors)
                {
                    error = nameof(UsmDecryptionErrors);
                }
                else
                {
                    error = "UsmError " + id;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the V3 discovery request on a pooled socket and returns the agent's report. A
        /// reply of another message type fails the cast, and the general catch then closes the
        /// socket and rethrows. A library timeout becomes a System.TimeoutException that names the
        /// endpoint.
        /// </summary>
        public static ReportMessage Discover(IPEndPoint endpoint, int timeoutMilliseconds, ISnmpProtocolConfiguration config)
        {
            var socket = UdpSocketPool.Instance.GetSocket(endpoint);
            try
            {
                // Takes two separate counter values for the two ids, and passes 65507 as the
                // maximum message size argument.
                Discovery discovery = new Discovery(GetNextMessageId(), GetNextMessageId(), 65507, SnmpType.GetRequestPdu);
                ReportMessage result = (ReportMessage)RequestResponse.GetResponse(discovery.GetRequestMessage(), timeoutMilliseconds, endpoint, socket, config);
                UdpSocketPool.Instance.PoolSocket(socket, endpoint);
                return result;
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException ex)
            {
                UdpSocketPool.CloseSocketNoThrow(socket);
                throw new System.TimeoutException(string.Format("Could not retrieve SNMP V3 discovery data from endpoint: '{0}'", endpoint.ToString()), ex);
            }
            catch
            {
                UdpSocketPool.CloseSocketNoThrow(socket);
                throw;
            }
        }

        /// <summary>
        /// Reports the byte count whenever instrumentation is given. The log text is built only
        /// when it will be written: always if logAsVerbose is false, otherwise only when verbose
        /// logging is on. If the socket has no IPEndPoint local address, the port field is left
        /// blank.
        /// </summary>
        public static void TraceRequestDetails(IPEndPoint endpoint, Socket socket, ISnmpMessage request, IInstrumentation instrumentation, bool logAsVerbose = true)
        {
            instrumentation?.Report("Bytes sent", request.ToBytes().Length);
            if (!logAsVerbose || Logger.IncludeVerbose)
            {
                var variableSettings = string.Join(MessageLoggingDelimiter, request.Variables().Select(v => string.Format(CultureInfo.InvariantCulture, @"Variable: Id: {0}", v.Id)).ToArray());
                var messageText = string.Format(CultureInfo.InvariantCulture, @"[Messenger] Sending request (Id: {5}) of {0} bytes to '{1}:{2}' from socket port '{6}'. Detail:{3}SequenceId: {5}{3}{4}", request.ToBytes().Length, endpoint, MaskedCommunity, MessageLoggingDelimiter, variableSettings, request.MessageId(), (socket.LocalEndPoint as IPEndPoint)?.Port);
                if (logAsVerbose)
                    Logger.LogVerbose(messageText);
                else
                    Logger.Log(messageText);
            }
        }

        /// <summary>
        /// Same gating and header as TraceRequestDetails, plus one aligned line per returned
        /// variable showing its id, type and data. An empty variable list logs just the header.
        /// </summary>
        public static void TraceResponseDetails(IPEndPoint endpoint, Socket socket, ISnmpMessage response, IInstrumentation instrumentation, bool logAsVerbose = true)
        {
            instrumentation?.Report("Bytes received", response.ToBytes().Length);
            if (!logAsVerbose || Logger.IncludeVerbose)
            {
                var variableSettings = string.Empty;
                var variables = response.Variables();
                if (variables.Count > 0)
                {
                    // Widths are the longest id and the longest type name, each plus 1. For ids of
                    // 20 and 22 characters the id column is 23 wide, just enough for the longest
                    // id plus its ";".
                    var alignments = new
                    {
                        ObjectIdentifier = variables.Max(v => v.Id.ToString().Length) + 1,
                        TypeCode = variables.Max(v => v.Data.TypeCode.ToString().Length) + 1
                    };
                    variableSettings = string.Join(MessageLoggingDelimiter,
                            variables.Select(v => {
                                var dataString = v.Data.ToString();
                                var hexDataString = BitConverter.ToString(v.Data.ToBytes());
                                var variableSettingBuilder = new StringBuilder();
                                variableSettingBuilder.AppendFormat(CultureInfo.InvariantCulture, @"Variable: Id: {0,-" + alignments.ObjectIdentifier + "} ", (v.Id?.ToString()) + ";");
                                variableSettingBuilder.AppendFormat(CultureInfo.InvariantCulture, @"TypeCode: {0,-" + alignments.TypeCode + "} ", (v.Data.TypeCode.ToString()) + ";");
                                // Text containing any control character from 1 to 31 is shown as
                                // "...". The hex form is always printed, so the raw bytes are
                                // still visible.
                                variableSettingBuilder.AppendFormat(CultureInfo.InvariantCulture, @"Data: {0} [{1}]", dataString.Any(c => c > '\0' && c < ' ') ? "..." : dataString, hexDataString);
                                return variableSettingBuilder.ToString();
                            })
                            .ToArray());
                }

                var messageText = string.Format(CultureInfo.InvariantCulture, @"[Messenger] Received response (Id: {5}) of {0} bytes from '{1}:{2}' on socket port '{6}'. Detail:{3}SequenceId: {5}{3}{4}", response.ToBytes().Length, endpoint, MaskedCommunity, MessageLoggingDelimiter, variableSettings, response.MessageId(), (socket.LocalEndPoint as IPEndPoint)?.Port);
                if (logAsVerbose)
                    Logger.LogVerbose(messageText);
                else
                    Logger.Log(messageText);
            }
        }

        /// <summary>
        /// Community-based requests that each take a new id from the shared counter.
        /// </summary>
        public static ISnmpMessage CreateGetRequestMessage(VersionCode version, OctetString community, IList<Variable> variables)
        {
            return new GetRequestMessage(RequestCounter.NextId, version, community, variables);
        }

        public static ISnmpMessage CreateGetNextRequestMessage(VersionCode version, OctetString community, IList<Variable> variables)
        {
            return new GetNextRequestMessage(RequestCounter.NextId, version, community, variables);
        }
        

        /// <summary>
        /// Rejects V3 with InvalidOperationException. Otherwise it wraps the community in a
        /// configuration and calls the endpoint-first overload with no discovery data.
        /// </summary>
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout, int retryCount, IInstrumentation instrumentation)
        {
            if (version == VersionCode.V3)
            {
                throw new InvalidOperationException("This version of Get does not support SNMP v3");
            }

            return Get(endpoint, null, new SnmpProtocolConfiguration(new V1SnmpProtocolConfiguration(community)), variables, timeout, retryCount, instrumentation);
        }

        /// <summary>
        /// Same V3 check and wrapping as Get. The call goes to the GetNext overload that takes the
        /// endpoint, discovery data and configuration.
        /// </summary>
        private static IList<Variable> GetNext(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout, int retryCount, ref Socket socket, IInstrumentation instrumentation)
        {
            if (version == VersionCode.V3)
            {
                throw new InvalidOperationException("This version of GetNext does not support SNMP v3");
            }

            return GetNext(endpoint, null, new SnmpProtocolConfiguration(new V1SnmpProtocolConfiguration(community)), variables, timeout, retryCount, instrumentation);
        }

        /// <summary>
        /// Holds a pooled socket around the call. It is returned to the pool on success and closed
        /// on any exception, which is then rethrown.
        /// </summary>
        public static IList<Variable> GetNext(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout, int retryCount, IInstrumentation instrumentation)
        {
            var activeSocket = UdpSocketPool.Instance.GetSocket(endpoint);
            try
            {
                var response = Messenger.GetNext(version, endpoint, community, variables, timeout, retryCount, ref activeSocket, instrumentation);
                UdpSocketPool.Instance.PoolSocket(activeSocket, endpoint);
                return response;
            }
            catch
            {
                UdpSocketPool.CloseSocketNoThrow(activeSocket);
                throw;
            }
        }

        /// <summary>
        /// V3 is rejected here with NotSupportedException, not InvalidOperationException as in Get
        /// and GetNext.
        /// </summary>
        public static IList<Variable> GetTable(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> variables, int timeout, int retryCount, IInstrumentation instrumentation)
        {
            if(version == VersionCode.V3)
            {
                throw new NotSupportedException("SNMP v3 is not supported");
            }

            return GetTable(endpoint, new SnmpProtocolConfiguration(new V1SnmpProtocolConfiguration(community)), table, variables, timeout, retryCount, instrumentation);
        }
        
        /// <summary>
        /// Reads a table one row at a time with repeated GetNext calls. Each entry in variables is
        /// a column OID, and an empty list gets the table OID added, which changes the caller's
        /// list. Discovery runs once, before the loop, and only when a V3 configuration is present.
        /// The loop ends when no reply falls under a column, or when no unseen row suffix is left.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Lextm.SharpSnmpLib.ObjectIdentifier.#ctor(System.String)", Justification = "no localizable")]
        public static IList<Variable> GetTable(IPEndPoint endpoint, ISnmpProtocolConfiguration snmpProtocolConfiguration, ObjectIdentifier table, IList<Variable> variables, int timeout, int retryCount, IInstrumentation instrumentation)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException("endpoint");
            }

            if (table == null)
            {
                throw new ArgumentNullException("table");
            }

            if (variables == null)
            {
                throw new ArgumentNullException("variables");
            }

            if (variables.Count == 0)
            {
                variables.Add(new Variable(table));
            }

            // The first request asks for the column OIDs themselves; later passes replace this
            // with ids that carry the last row suffix.
            var originalRequest = variables.Select(item => item).ToList();
            // The trailing dot stops column 1.2 from matching ids under 1.20.
            var columnMasks = variables.Select(item => item.Id + ".").ToList();
            var rowIdentifiers = new List<string>();
            var resultVariables = new List<Variable>();
            var discovery = snmpProtocolConfiguration?.V3SnmpProtocolConfiguration == null ? null : Discover(endpoint, timeout, snmpProtocolConfiguration);

            while (true)
            {
                var response = GetNext(endpoint, discovery, snmpProtocolConfiguration, originalRequest, timeout, retryCount, instrumentation);
                // A reply counts only if it falls under exactly one column; an id under two masks
                // (for example, the table and one of its columns) is dropped.
                var validResponse = response.Where(item => columnMasks.Count(cm => item.Id.ToString().StartsWith(cm, StringComparison.Ordinal)) == 1);
                if (validResponse.Count() == 0)
                {
                    break;
                }

                // The row suffix is the id with its column mask removed. For example, replies
                // X.2.5 and X.3.5 for columns X.2 and X.3 both give "5". Suffixes already seen are
                // skipped, so an agent that repeats a row gives null here and ends the loop.
                string rowIdentifier = validResponse
                    .SelectMany(item => columnMasks.Where(column => item.Id.ToString().StartsWith(column)).Select(column => item.Id.ToString().Replace(column, "")))
                    .Distinct()
                    .Where(ri => !rowIdentifiers.Contains(ri))
                    .FirstOrDefault();

                rowIdentifiers.Add(rowIdentifier);
                if (rowIdentifier.IsNullOrWhiteSpace())
                {
                    break;
                }
                // Keeps only the replies whose id is exactly column plus the chosen row, so
                // replies from other rows in the same batch are not added twice.
                resultVariables.AddRange(validResponse.Where(item => columnMasks.Count(cm => string.Equals(item.Id.ToString(), $"{cm}{rowIdentifier}", StringComparison.Ordinal)) == 1));

                // The next GetNext starts from this row in every column; with row "5" the next
                // request asks for X.2.5 and X.3.5.
                originalRequest = variables.Select(item => new Variable(
                    new ObjectIdentifier($"{item.Id.ToString()}.{rowIdentifier}"))).ToList();
            }
            return resultVariables;
        }

        /// <summary>
        /// Drops backTraceLevel trailing arcs (always leaving at least one) and adds 1 to the last
        /// arc that remains. For 1.3.6.1.2.1.2.2, level 0 gives 1.3.6.1.2.1.2.3 and level 1 gives
        /// 1.3.6.1.2.1.3.
        /// </summary>
        private static ObjectIdentifier NextSibling(ObjectIdentifier oid, int backTraceLevel = 0)
        {
            uint[] originalOidArr = oid.ToNumerical();
            uint[] nextOidArr = new uint[Math.Max(1, originalOidArr.Length - backTraceLevel)];
            Array.Copy(originalOidArr, nextOidArr, nextOidArr.Length);
            nextOidArr[nextOidArr.Length - 1]++; // Assuming everything ends with a zero, we should bump the last entry
            return new ObjectIdentifier(nextOidArr);
        }

        /// <summary>
        /// A lazy V1 walk of the subtree under tableOid, which ends before NextSibling(tableOid).
        /// The socket is opened when enumeration starts and disposed when it ends or is abandoned.
        /// A failed GetNext is logged and treated as an empty reply, so the walk jumps ahead with a
        /// probe instead of stopping.
        /// </summary>
        public static IEnumerable<Variable> Walk(IPEndPoint target, ObjectIdentifier tableOid, CancellationTokenSource cts, string community = "public", int timeOutMilliseconds = 10000)
        {
            ObjectIdentifier endOid = NextSibling(tableOid);

            OctetString octectCommunity = new OctetString(community);
            Dictionary<ObjectIdentifier, ObjectIdentifier> specialProbes = new Dictionary<ObjectIdentifier, ObjectIdentifier>(); // Weird routers etc.
            specialProbes.Add(new ObjectIdentifier(new uint[] { 1, 3, 6, 1 }), new ObjectIdentifier(new uint[] { 1, 3, 6, 1, 2 }));
            using (var socket = target.GetSocket())
            {
                ObjectIdentifier oid = tableOid;
                while (oid != null)
                {
                    CheckCancellationTokenSource(cts);
                    ISnmpMessage request = new GetNextRequestMessage(RequestCounter.NextId, VersionCode.V1,
                                                                    octectCommunity,
                                                                    new List<Variable> { new Variable(oid) });
                    Messenger.TraceRequestDetails(target, socket, request, null, false);
                    IList<Variable> responses = null;
                    try
                    {
                        // Uses the library's GetResponse on this socket directly, so the
                        // RequestResponse transport is not used here.
                        var snmpMessage = request.GetResponse(timeOutMilliseconds, target, socket);
                        Messenger.TraceResponseDetails(target, socket, snmpMessage, null, false);
                        responses = snmpMessage.Pdu().Variables;
                    }
                    catch(Exception x)
                    {
                        Logger.LogError(x, @"[Messenger] (Walk) Error in GetNext of {0}", oid);
                    }

                    ObjectIdentifier tempOid = null;

                    foreach (Variable var in responses ?? new List<Variable>())
                    {
                        // Only ids strictly after the current OID and before the end are returned.
                        // This stops the walk at the subtree edge and guards against an agent that
                        // does not move forward.
                        if (var.Id > oid && var.Id < endOid)
                        {
                            yield return var;
                            tempOid = var.Id;
                        }
                    }

                    if(tempOid == null)
                    {
                        // When nothing usable came back, the walk moves to the parent's next
                        // sibling. For example, at 1.3.6.1.2.1.1.5.0 inside 1.3.6.1.2.1.1, it
                        // probes 1.3.6.1.2.1.1.6 and continues because that is below the end
                        // 1.3.6.1.2.1.2.
                        ObjectIdentifier probeOid = specialProbes.ContainsKey(oid)
                            ? specialProbes[oid]
                            : NextSibling(oid, 1);

                        if (probeOid < endOid)
                        {
                            tempOid = probeOid;
                        }
                    }
                    oid = tempOid;
                }
            }
        }

        /// <summary>
        /// A null source never cancels; the cancellation exception goes out through the enumerator,
        /// and the using block disposes the socket.
        /// </summary>
        private static void CheckCancellationTokenSource(CancellationTokenSource cts)
        {
            if (cts != null && cts.IsCancellationRequested)
            {
                cts.Token.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Static and shared by all callers. GetInternal and Discover send through it, so setting
        /// it changes the transport for every later request.
        /// </summary>
        public static IRequestResponse RequestResponse { get; set; }
    }
}
