/*
 * Receives SNMP replies on an IPv4 and an IPv6 UDP socket, each bound to a port the OS picks, and
 * publishes each decoded reply through ProcessResponse. Send picks the socket from the agent's
 * address family. For a v3 message with a context engine id, Send records the credentials under
 * the message id before sending. Each completed receive goes through ReceiveCallback into
 * WaitAndDecodeResponse, which parses the datagram and falls back to the recorded credentials when
 * the first parse gives a MalformedMessage. ReceiveCallback then restarts the receive, retrying
 * recoverable errors and recreating the sockets when it cannot, and only afterwards notifies
 * listeners.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Instrumentation;
using ElteLix.AssetManagement.Library.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ElteLix.AssetManagement.Library.Snmp
{
    /// <summary>
    /// Data handed to ProcessResponse subscribers for one decoded reply.
    /// </summary>
    public class SnmpMessageReceiverEventArgs : EventArgs
    {
        public ISnmpMessage Response { get; set; }
        public IPEndPoint EndPoint { get; set; }
        /// <summary>
        /// The user name from the first parse, or the configuration name recorded at Send when the
        /// reply was re-parsed with stored v3 credentials.
        /// </summary>
        public string ProtocolConfigurationName { get; set; }
    }

    public sealed class SnmpMessageReceiver : ISnmpMessageReceiver
    {
        #region members and initialization

        // fields
        private Socket socketIPv4;
        /// <summary>
        /// Null when creating or binding it failed; Send then logs and drops requests for that
        /// family.
        /// </summary>
        private Socket socketIPv6;
        /// <summary>
        /// Message id to stored v3 credentials, filled by Send and read and cleared by the receive
        /// path. Every access takes messageMapLock.
        /// </summary>
        private readonly Dictionary<int, MessagePrivacyDetails> messageMap;

        /// <summary>
        /// Static, so all instances report request and response tracing to the same handler.
        /// </summary>
        private static readonly IInstrumentation instrumentation = new InstrumentationHandler(SnmpPerformance.Instance, "Snmp Ping");

        // constructors
        public SnmpMessageReceiver()
        {
            // Receives start here, before the constructor returns.
            this.CreateAndListenOnSockets();

            this.messageMap = new Dictionary<int, MessagePrivacyDetails>();
        }

        public void Dispose()
        {
            // Set before the sockets close, so a SocketException from a closed socket's pending
            // receive ends quietly instead of triggering recreation.
            _disposed = true;
            this.socketIPv4?.Close();
            this.socketIPv6?.Close();
            // With the event cleared, later completions notify no one.
            this.ProcessResponse = null;
        }

        #endregion members and initialization

        #region Event handler

        public event EventHandler<SnmpMessageReceiverEventArgs> ProcessResponse;

        #endregion Event handler

        #region Private Methods

        private static bool AcceptableSocketErrors(SocketException se)
        {
            // Recoverable codes let callers retry or carry on; any other code makes them rethrow.
            switch (se.ErrorCode)
            {
                case 51:       // Network unreachable
                case 61:       // Host refused connection
                case 64:       // Host is down
                case 65:       // Host is unreachable
                case 10052:    // Network dropped connection on reset.
                case 10053:    // Network is unreachable
                case 10054:    // Connection reset by peer
                    Logger.LogVerbose("[SnmpMessageReceiver.AcceptableSocketErrors] Recoverable socket error - {0}:{1}", se.ErrorCode, se.Message);
                    return true;
                default:
                    return false;
            }
        }

        private void CreateAndListenOnSockets()
        {
            // Callbacks on either socket may recreate both at once. The lock makes one pair close
            // and the next open as a unit.
            lock (socketLock)
            {
                this.socketIPv4?.Close();
                this.socketIPv6?.Close();
                this.socketIPv4 = this.CreateAndListenOnSocket(false);
                this.socketIPv6 = this.CreateAndListenOnSocket(true);
            }
        }

        private Socket CreateAndListenOnSocket(bool onIPv6)
        {
            Socket socket = null;
            try
            {
                socket = new Socket(onIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                {
                    Ttl = 255
                };

                // Port 0 lets the OS assign the local port that replies come back to.
                socket.Bind(new IPEndPoint(onIPv6 ? IPAddress.IPv6Any : IPAddress.Any, IPEndPoint.MinPort));   // to response of snmp query.
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[SnmpMessageReceiver.CreateAndListenOnSocket] Error creating and binding socket.");
                // A null socket disables this family until the sockets are recreated.
                return null;
            }

            try
            {
                // for UDP, sometimes there's ICMP response back to the sender if port is unreachable.
                // if the ICMP response is not 'filtered' in the app level, it will generate 'WSAECONNRESET' exception.
                // the exception will be raised at next I/O call, most likely the receive thread.
                // to avoid popping up unexpected exception in our code, lets disable the SIO_UDP_CONNRESET behavior.
                // P/Invoke doesn't expose this, have to use internal enum value: SIO_UDP_CONNRESET = IOC_VENDOR |12, IOC_VENDOR|IOC_IN= 2550136832
                const uint ioControlCode = 2550136844;
                // The one-byte zero input is the off value. Failure, including a platform that
                // lacks the call, is logged and otherwise ignored.
                socket.IOControl(unchecked((int)ioControlCode), new byte[1], null);
            }
            catch (Exception e) when (e is SocketException || e is PlatformNotSupportedException)
            {
                Logger.LogVerbose("[SnmpMessageReceiver.CreateAndListenOnSocket] Failed to set socket option(SIO_UDP_CONNRESET) with error:{0}. Ignored.", e.Message);
            }

            Logger.Log("[SnmpMessageReceiver.CreateAndListenOnSocket] Start response receiver");

            try
            {
                // One state object per socket; its buffer, sized to the receive buffer, is reused
                // for every datagram on that socket.
                SocketAsyncState state = new SocketAsyncState(socket);
                byte[] buffer = state.Buffer;
                EndPoint endpoint = state.AnyEndPoint();

                socket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref endpoint,
                    new AsyncCallback(ReceiveCallback), state);
            }
            catch (Exception e)
            {
                // The bound socket is still returned, so requests can go out, but no replies are
                // delivered on it until recreation.
                Logger.LogError(e, "[SnmpMessageReceiver.CreateAndListenOnSocket] Error begin receiving.");
            }

            return socket;
        }

        /// <summary>
        /// Version is tested first, so Scope is only read for v3 messages. A true result is what
        /// makes Send record credentials.
        /// </summary>
        private bool IsV3GetRequest(ISnmpMessage request)
        {
            return (request.Version == VersionCode.V3) && !(request.Scope.ContextEngineId.IsNullOrEmpty());
        }

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Nothing is returned; replies arrive asynchronously through ProcessResponse.
        /// </summary>
        public void Send(Lextm.SharpSnmpLib.Messaging.ISnmpMessage request, IPEndPoint agent, string configurationName)
        {

            // Captured before the try, so both catches can remove an entry added before the
            // failure.
            int messageId = request.MessageId();

            // The agent's address family alone decides which socket is used.
            Socket socket = agent.AddressFamily == AddressFamily.InterNetworkV6 ? socketIPv6 : socketIPv4;
            if (socket == null)
            {
                Logger.LogError("[SnmpMessageReceiver] (Send) socket not created. IPv6 might be disabled.");
                return;
            }

            try
            {
                Messenger.TraceRequestDetails(agent, socket, request, SnmpMessageReceiver.instrumentation, true);
                if (IsV3GetRequest(request))
                {
                    // Recorded before SendTo, so a fast reply already finds its entry.
                    // Dictionary.Add throws on a duplicate id; the general catch then removes that
                    // id, and the request is not sent.
                    this.AddToMessageMap(request, configurationName);
                }

                socket.SendTo(request.ToBytes(), agent);
            }
            catch (SocketException se)
            {
                this.RemoveFromMessageMap(messageId);
                Logger.LogError(se, "[SnmpMessageReceiver] (Send) Error in sending request.");
            }
            catch (Exception e)
            {
                this.RemoveFromMessageMap(messageId);
                Logger.LogError(e, "[SnmpMessageReceiver] (Send) Error in sending request.");
            }
        }

        #endregion Public Methods

        #region ReceiveCallback

        /// <summary>
        /// volatile, so a receive callback on another thread sees the value Dispose writes.
        /// </summary>
        private volatile bool _disposed;

        /// <summary>
        /// Runs on each completed receive. It decodes, then restarts the receive with the same
        /// buffer, then notifies. This order keeps a new datagram from overwriting bytes that are
        /// still being parsed.
        /// </summary>
        private void ReceiveCallback(IAsyncResult asyncResult)
        {
            try
            {
                SocketAsyncState state = (SocketAsyncState)asyncResult.AsyncState;
                byte[] buffer = state.Buffer;

                SnmpMessageReceiverEventArgs eventArgs = WaitAndDecodeResponse(asyncResult, state);

                // Worked count: the body runs with retry at 15 down to 0, which is 16 attempts. A
                // recoverable error on the last attempt recreates both sockets, and any success
                // breaks out first.
                int retry = 16;
                while (--retry >= 0)
                {
                    try
                    {
                        EndPoint endpoint = state.AnyEndPoint();
                        state.Socket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref endpoint,
                                                      new AsyncCallback(ReceiveCallback), state);
                        break;
                    }
                    catch (SocketException se)
                    {
                        // If it's a recoverable socket error, keep retrying.
                        if (!AcceptableSocketErrors(se))
                            throw;
                    }
                    // The new sockets start their own receives, and this state's socket is closed
                    // by the recreation.
                    if (retry == 0)
                    {
                        Logger.Log("[SnmpMessageReceiver.ReceiveCallback] Cannot BeginReceiveFrom. Attempting to recreate socket.");
                        CreateAndListenOnSockets();
                    }
                }

                if (eventArgs != null)
                {
                    // Raised only after the next receive is armed, so time spent in handlers does
                    // not delay listening. A non-recoverable error above skips this event.
                    this.ProcessResponse.TryInvoke(this, eventArgs);
                }
            }
            catch (SocketException se)
            {
                // After Dispose, socket errors from the closed sockets are expected and must not
                // recreate them.
                if (_disposed)
                {
                    Logger.LogVerbose("[SnmpMessageReceiver.ReceiveCallback] Socket closed and disposed.");
                    return;
                }
                Logger.LogError(se, "[SnmpMessageReceiver.ReceiveCallback] Non-recoverable error receiving response. Attempting to recreate socket.");
                try
                {
                    // Both sockets are replaced, not only the one that failed.
                    CreateAndListenOnSockets();
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "[SnmpMessageReceiver.ReceiveCallback] Failed to recreate socket.");
                }
            }
            catch (ObjectDisposedException)
            {
                // The socket was closed by Dispose or by recreation; this socket's receive loop
                // ends here.
                Logger.LogVerbose("[SnmpMessageReceiver.ReceiveCallback] Socket closed and disposed.");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[SnmpMessageReceiver.ReceiveCallback] Non-recoverable unexpected exception.");
            }
        }

        private readonly object messageMapLock = new object();
        private readonly object socketLock = new object();

        /// <summary>
        /// Returns null for acceptable socket errors, for parse failures that happen before args
        /// exist, and for v3 replies with no stored request. Non-recoverable socket errors and
        /// ObjectDisposedException go to ReceiveCallback.
        /// </summary>
        private SnmpMessageReceiverEventArgs WaitAndDecodeResponse(IAsyncResult ar, SocketAsyncState state)
        {
            SnmpMessageReceiverEventArgs args = null;

            EndPoint endpoint = state.AnyEndPoint();
            try
            {
                // endpoint is replaced with the sender's address; bytesReceived bounds the
                // datagram within the shared buffer.
                int bytesReceived = state.Socket.EndReceiveFrom(ar, ref endpoint);

                if (endpoint is IPEndPoint iPEndPoint && iPEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // The endpoint in the event args therefore carries scope 0.
                    iPEndPoint.Address.ScopeId = 0;
                }

                Logger.LogVerbose("[SnmpMessageReceiver.WaitAndDecodeResponse] Response received from {0} : {1} bytes.", endpoint, bytesReceived);

                // Read and decode the response into usable C# object.
                ISnmpMessage response = MessageFactory.ParseMessages(state.Buffer, 0, bytesReceived, new UserRegistry())[0];


                // Only the first message parsed from the datagram is kept. With an empty registry,
                // a reply that needs stored keys shows up as the MalformedMessage handled below.
                args = new SnmpMessageReceiverEventArgs
                {
                    Response = response,
                    EndPoint = (IPEndPoint)endpoint,
                    ProtocolConfigurationName = response.Parameters.UserName.ToString(),
                };


                if (args.Response is MalformedMessage)      // v3 failed to decode
                {
                    // construct a new message and try to decode again
                    MessagePrivacyDetails details = this.GetFromMessageMap(args.Response.MessageId());
                    // No stored request for this id means no keys to decode with, so the reply is
                    // dropped.
                    if (details == null)
                    {
                        Logger.LogError("[SnmpMessageReceiver.WaitAndDecodeResponse] No request found for response from {0}. Response ignored.", endpoint);
                        return null;
                    }
                    UserRegistry users = new UserRegistry();
                    // The registry holds only this request's user and privacy provider. The buffer
                    // still holds the same bytes because no new receive has started.
                    users.Add(details.User, details.PrivacyProvider);
                    // If this parse throws, args keeps the MalformedMessage built above, and those
                    // args are returned.
                    response = MessageFactory.ParseMessages(state.Buffer, 0, bytesReceived, users)[0];

                    args = new SnmpMessageReceiverEventArgs
                    {
                        Response = response,
                        EndPoint = (IPEndPoint)endpoint,
                        ProtocolConfigurationName = details.ProtocolConfigurationName,
                    };
                }

                // Traces whichever message ends up in args, so a re-parsed reply is traced once,
                // after its second parse.
                Messenger.TraceResponseDetails(args.EndPoint, state.Socket, args.Response, SnmpMessageReceiver.instrumentation, true);
            }
            catch (SocketException se)
            {
                // If it's a recoverable socket error, keep retrying.
                if (!AcceptableSocketErrors(se))
                    throw;
            }
            catch (ObjectDisposedException)
            {
                // shutdown
                throw;
            }
            catch (Exception e)
            {
                Logger.LogError("[SnmpMessageReceiver.WaitAndDecodeResponse] Failed to decode response from {0}. {1}", endpoint, e.Message);
            }
            finally
            {
                // Removes the entry once any response exists, including replies that never needed
                // it. Entries for replies that never decode remain in the map.
                if (args != null && args.Response != null)
                {
                    this.RemoveFromMessageMap(args.Response.MessageId());
                }
            }

            return args;
        }
        #endregion ReceiveCallback

        private void AddToMessageMap(ISnmpMessage request, string configurationName)
        {
            lock (messageMapLock)
            {
                // Keyed by the request's message id; Dictionary.Add throws if that id is already
                // present.
                this.messageMap.Add(request.MessageId(),
                    new MessagePrivacyDetails(request.Parameters.UserName, request.Scope.ContextName, request.Privacy, configurationName));
            }
        }

        private void RemoveFromMessageMap(int messageId)
        {
            lock (messageMapLock)
            {
                this.messageMap.Remove(messageId);
            }
        }

        private MessagePrivacyDetails GetFromMessageMap(int messageId)
        {
            lock (messageMapLock)
            {
                MessagePrivacyDetails details;
                // A missing id leaves details null, which the caller treats as no matching
                // request.
                this.messageMap.TryGetValue(messageId, out details);
                return details;
            }
        }

        /// <summary>
        /// Credentials captured at Send. User and PrivacyProvider rebuild the registry, and
        /// ProtocolConfigurationName labels the event.
        /// </summary>
        private class MessagePrivacyDetails
        {
            public MessagePrivacyDetails(OctetString User, OctetString ContextName, IPrivacyProvider PrivacyProvider, string configurationName)
            {
                this.User = User;
                this.ContextName = ContextName;
                this.PrivacyProvider = PrivacyProvider;
                this.ProtocolConfigurationName = configurationName;
            }

            public OctetString ContextName { get; protected set; }

            public OctetString User { get; protected set; }

            public IPrivacyProvider PrivacyProvider { get; protected set; }

            public string ProtocolConfigurationName { get; set; }
        }

        #region SocketAsyncState

        /// <summary>
        /// Per-socket receive state, passed as the async state object of each BeginReceiveFrom.
        /// </summary>
        private class SocketAsyncState
        {
            public SocketAsyncState(Socket socket)
            {
                this.Socket = socket;
                this.Buffer = new byte[socket.ReceiveBufferSize];
            }

            public Socket Socket { get; }
            public byte[] Buffer { get; }

            /// <summary>
            /// Receive calls need an endpoint of the socket's own family to fill with the sender,
            /// so each call gets a fresh wildcard endpoint.
            /// </summary>
            public EndPoint AnyEndPoint()
            {
                return new IPEndPoint(Socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            }
        }

        #endregion SocketAsyncState
    }
}
