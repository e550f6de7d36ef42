/*
 * Listens for SNMP replies on one UDP socket per address family, each bound to a port the OS
 * picks, and raises ProcessResponse for each reply it can decode. Send writes a request through
 * the socket that matches the agent's family. For a v3 message that carries a context engine id,
 * Send first records the user, privacy provider and configuration name under the message id.
 * ReceiveCallback completes each receive through WaitAndDecodeResponse, starts the next receive,
 * and only then raises the event. When a reply cannot be decoded without keys, the recorded
 * details are looked up by message id to parse the same bytes again, and the entry is dropped once
 * a response exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Instrumentation;
using ElteLix.AssetManagement.Library.Logging;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace ElteLix.AssetManagement.Library.Snmp
{

    public static class SharpSnmpExtensions
    {
        /// <summary>
        /// Treats a null reference and a value equal to OctetString.Empty alike, so callers need no
        /// separate null check.
        /// </summary>
        public static bool IsNullOrEmpty(this OctetString o)
        {
            return ((o == null) || o.Equals(OctetString.Empty));
        }
    }  // End SharpSnmpExtensions


    /// <summary>
    /// Payload of ProcessResponse: the parsed reply, the sender's endpoint, and a name that links
    /// the reply to a protocol configuration.
    /// </summary>
    public class SnmpMessageReceiverEventArgs : EventArgs
    {
        public ISnmpMessage Response { get; set; }
        public IPEndPoint EndPoint { get; set; }
        /// <summary>
        /// Holds the user name from the reply's parameters, unless the reply was re-parsed with
        /// recorded v3 details; then it holds the configuration name passed to Send.
        /// </summary>
        public string ProtocolConfigurationName { get; set; }
    }  // End SnmpMessageReceiverEventArgs

    public sealed class SnmpMessageReceiver : ISnmpMessageReceiver
    {
        #region Initialization

        /// <summary>
        /// Either socket is null when creating or binding it failed, and Send then refuses requests
        /// for that family. Both sockets are replaced together under socketLock.
        /// </summary>
        private Socket socketIPv4;
        private Socket socketIPv6;
        /// <summary>
        /// Maps message id to the v3 details needed to decode the matching reply. Send and the
        /// receive callbacks can touch it from different threads, so every access goes through
        /// messageMapLock.
        /// </summary>
        private readonly Dictionary<int, MessagePrivacyDetails> messageMap;
        readonly object messageMapLock = new object();
        readonly object socketLock = new object();


        /// <summary>
        /// Static, so every instance shares it; Send and WaitAndDecodeResponse both report through
        /// it.
        /// </summary>
        static readonly IInstrumentation Instrumentation = new InstrumentationHandler(SnmpPerformance.Instance, "Snmp Ping");


        public SnmpMessageReceiver()
        {
            // Both receive loops start here, so the instance is already listening before any
            // request can be sent.
            CreateAndListenOnSockets();
            messageMap = new Dictionary<int, MessagePrivacyDetails>();
        }
        #endregion


        #region Shut Down

        /// <summary>
        /// Closing the sockets makes any pending receive complete with an exception, which
        /// ReceiveCallback catches. Clearing ProcessResponse means later completions notify no one.
        /// </summary>
        public void Dispose()
        {
            socketIPv4?.Close();
            socketIPv6?.Close();

            ProcessResponse = null;
        }
        #endregion

        #region Events

        public event EventHandler<SnmpMessageReceiverEventArgs> ProcessResponse;
        #endregion

        #region Private Methods
        [SuppressMessage("Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        [SuppressMessage("Usage", "CC0033:Dispose Fields Properly", Justification = "You're just a fool")]
        static bool AcceptableSocketErrors(SocketException se)
        {
            // ErrorCode carries the native socket error. Only the three codes below count as
            // recoverable; for any other code, both callers rethrow.
            switch (se.ErrorCode)
            {
                case 10052:  // Network dropped connection on reset
                case 10053:  // Connection aborted
                case 10054:  // Connection reset by peer
                    Logger.LogVerbose("[SnmpMessageReceiver.AcceptableSocketErrors] Recoverable socket error - {0}:{1}", se.ErrorCode, se.Message);
                    return true;
            }
            return false;
        }

        [SuppressMessage("Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        [SuppressMessage("Usage", "CC0033:Dispose Fields Properly", Justification = "You're just a fool")]
        void CreateAndListenOnSockets()
        {
            // Serializes recreation, because receive callbacks on either socket can trigger it at
            // the same time. The old pair is closed before the new pair takes its place.
            lock (socketLock)
            {
                socketIPv4?.Close();
                socketIPv6?.Close();

                socketIPv4 = CreateAndListenOnSocket(false);
                socketIPv6 = CreateAndListenOnSocket(true);
            }
        }

        Socket CreateAndListenOnSocket(bool onIPv6)
        {

            Socket socket = null;

            try
            {
                // Binding to the any-address with port 0 lets the OS choose the local port that
                // agents reply to.
                socket = new Socket(onIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Ttl = 255 };
                socket.Bind(new IPEndPoint(onIPv6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[SnmpMessageReceiver.CreateAndListenOnSocket] Error creating and binding socket.");
                // Returning null leaves this family disabled until the next call to
                // CreateAndListenOnSockets.
                return null;
            }

            // The log below names this control code SIO_UDP_CONNRESET, and the one-byte zero input
            // is the value that switches it off. A failure here is logged, and the socket is used
            // anyway.
            const uint sioUdpConnreset = 0x9800000C;
            try
            {
                socket.IOControl(unchecked((int)sioUdpConnreset), new byte[] { 0 }, null);
            }
            catch (SocketException se)
            {
                Logger.LogVerbose("[SnmpMessageReceiver.CreateAndListenOnSocket] Failed to set socket option(SIO_UDP_CONNRESET) with error:{0}. Ignored.", se.Message);
            }

            Logger.Log("[SnmpMessageReceiver.CreateAndListenOnSocket] Start response receiver");
            try
            {
                // Each socket gets its own state object. Its buffer is sized to the socket's
                // receive buffer and is reused for every receive on that socket.
                SocketAsyncState socketState = new SocketAsyncState(socket);
                var buffer = socketState.Buffer;
                EndPoint localEp = socketState.AnyEndPoint();
                // If the first receive cannot be started, the socket is still returned: sends
                // through it work, but no replies are reported for it.
                socket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref localEp, ReceiveCallback, socketState);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[SnmpMessageReceiver.CreateAndListenOnSocket] Error begin receiving.");
            }
            return socket;
        }

        /// <summary>
        /// True for a v3 message whose scope has a non-empty context engine id. The version test
        /// comes first, so Scope is read only for v3 messages. Only these requests get an entry in
        /// messageMap.
        /// </summary>
        [SuppressMessage("Performance", "CA1822")]
        bool IsV3GetRequest(ISnmpMessage request)
        {
            // ReSharper disable PossibleNullReferenceException
            return ((request.Version == VersionCode.V3) && (!request.Scope.ContextEngineId.IsNullOrEmpty()));
            // ReSharper restore PossibleNullReferenceException
        }

        /// <summary>
        /// Nothing is returned; replies arrive later through ProcessResponse. configurationName is
        /// recorded only for requests that pass IsV3GetRequest.
        /// </summary>
        public void Send(ISnmpMessage request, IPEndPoint agent, string configurationName)
        {
            

            // Read before the try, so both catches can drop the map entry even when the failure
            // happens after AddToMessageMap.
            int messageId = request.MessageId();
            
            Socket socket = agent.AddressFamily == AddressFamily.InterNetworkV6 ? socketIPv6 : socketIPv4;
            if (socket == null)
            {
                Logger.LogError("[SnmpMessageReceiver] (Send) socket not created. IPv6 might be disabled.");
                return;
            }

            try
            {

                Messenger.TraceRequestDetails(agent, socket, request, Instrumentation, true);


                if (IsV3GetRequest(request))
                {
                    // Recorded before SendTo, so a reply handled on the receive side right after
                    // the send already finds its entry. Dictionary.Add throws on an id that is
                    // already present; the general catch then removes that id, and the request is
                    // not sent.
                    AddToMessageMap(request, configurationName);
                }

                var buffer = request.ToBytes();
                socket.SendTo(buffer, agent);

            }
            catch (SocketException se)
            {

                RemoveFromMessageMap(messageId);
                Logger.LogError(se, "[SnmpMessageReceiver] (Send) Error in sending request.");
            }
            catch (Exception e)
            {
                RemoveFromMessageMap(messageId);
                Logger.LogError(e, "[SnmpMessageReceiver] (Send) Error in sending request.");
            }
        }

        /// <summary>
        /// Runs when a receive completes. The shared buffer is decoded first and only then handed
        /// to the next BeginReceiveFrom, so a new datagram cannot overwrite it during parsing.
        /// Listeners are notified last, after the socket is listening again.
        /// </summary>
        void ReceiveCallback(IAsyncResult asyncResult)
        {

            try
            {
                // Retrieve the socket from the state object.                
                var socketState = (SocketAsyncState)asyncResult.AsyncState;
                
                var readBuffer = socketState.Buffer;
                var responseEvent = WaitAndDecodeResponse(asyncResult, socketState);

                // Recover from any recoverable errors on the socket
                // And keep receiving for future packets
                int recoverErrorCount = 16;
                // Worked count: the body runs with the counter at 15, 14 and so on down to 0,
                // which is 16 attempts. An acceptable error on the attempt at 0 recreates both
                // sockets, and a success on any attempt breaks out before that check.
                while (--recoverErrorCount >= 0)
                {
                    try
                    {
                        EndPoint localEp = socketState.AnyEndPoint();
                        socketState.Socket.BeginReceiveFrom(readBuffer, 0, readBuffer.Length, SocketFlags.None, ref localEp, ReceiveCallback, socketState);
                        break;
                    }
                    catch (SocketException se)
                    {
                        if (!AcceptableSocketErrors(se))
                        {
                            // A non-recoverable error leaves the loop and reaches the
                            // SocketException handler below, which recreates the sockets. The
                            // event for the datagram already decoded is then not raised.
                            throw;
                        }
                    }

                    if (recoverErrorCount == 0)
                    {
                        Logger.Log("[SnmpMessageReceiver.ReceiveCallback] Cannot BeginReceiveFrom. Attempting to recreate socket.");
                        // Closes this callback's socket along with its partner and starts receives
                        // on a new pair.
                        CreateAndListenOnSockets();
                    }
                }


                // probably a malformed message. Let's not fire an event for it
                // And note that we discard it silently.
                if (responseEvent != null)
                {
                    // Completed! Notify our listeners
                    ProcessResponse?.TryInvoke(this, responseEvent);
                }
            }
            catch (SocketException se)
            {
                // Both sockets are replaced, not only the one that failed.
                Logger.LogError(se, "[SnmpMessageReceiver.ReceiveCallback] Non-recoverable error receiving response. Attempting to recreate socket.");
                try
                {
                    CreateAndListenOnSockets();
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "[SnmpMessageReceiver.ReceiveCallback] Failed to recreate socket.");
                }
            }
            catch (ObjectDisposedException)
            {
                // Reached when the socket was closed by Dispose or by recreation; the receive loop
                // for that socket stops here.
                Logger.LogVerbose("[SnmpMessageReceiver.ReceiveCallback] Socket closed and disposed.");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[SnmpMessageReceiver.ReceiveCallback] Non-recoverable unexpected exception.");
            }


        }

        
        
        /// <summary>
        /// Returns null when EndReceiveFrom fails with an acceptable error, when parsing fails
        /// before the event args are built, or when a v3 reply has no recorded request. Other
        /// socket errors and ObjectDisposedException are rethrown for ReceiveCallback.
        /// </summary>
        SnmpMessageReceiverEventArgs WaitAndDecodeResponse(IAsyncResult asyncResult, SocketAsyncState state)
        {

            SnmpMessageReceiverEventArgs eventArgs = null;

            EndPoint localEp = state.AnyEndPoint();

            try
            {
                // EndReceiveFrom replaces localEp with the sender's address, and responseBytes
                // marks how much of the shared buffer belongs to this datagram.
                int responseBytes = state.Socket.EndReceiveFrom(asyncResult, ref localEp);
                var endPoint = localEp as IPEndPoint;

                // Ignore any IPv6 scope ID for now...
                if ((endPoint != null) && (endPoint.AddressFamily == AddressFamily.InterNetworkV6))
                {
                    endPoint.Address.ScopeId = 0;
                }

                Logger.LogVerbose("[SnmpMessageReceiver.WaitAndDecodeResponse] Response received from {0} : {1} bytes.", endPoint, responseBytes);
                var responseMessages = MessageFactory.ParseMessages(state.Buffer, 0, responseBytes, new UserRegistry()); // Supports discovery messages for SNMP version 1 and 2


                // Only the first message parsed from the datagram is used.
                ISnmpMessage responseMessage = responseMessages[0];


                eventArgs = new SnmpMessageReceiverEventArgs()
                {
                    Response = responseMessage,
                    EndPoint = (IPEndPoint)endPoint,
                    ProtocolConfigurationName = responseMessage.Parameters.UserName.ToString()
                };



                // The MalformedMessage means an auth failure. The issue is that we only have a discovery message containing an EngineId
                // At this point, we can match a message id and get the previously requested details
                if (eventArgs.Response is MalformedMessage)
                {
                    // The key is the message id of the reply, which Send recorded for the matching
                    // request.
                    var messageDetails = GetFromMessageMap(eventArgs.Response.MessageId());
                    if (messageDetails == null)
                    {
                        Logger.LogError("[SnmpMessageReceiver.WaitAndDecodeResponse] No request found for response from {0}. Response ignored.", endPoint);
                        return null;
                    }

                    // Add the previously known UserRegistry to decode...
                    var userRegistry = new UserRegistry();
                    // A registry holding only this user and its privacy provider lets the second
                    // parse decode the same bytes. They are still in the buffer because no new
                    // receive has been started yet.
                    userRegistry.Add(messageDetails.User, messageDetails.PrivacyProvider);

                    // If this parse throws, eventArgs still holds the MalformedMessage args built
                    // above, and those are returned.
                    responseMessages = MessageFactory.ParseMessages(state.Buffer, 0, responseBytes, userRegistry);
                    responseMessage = responseMessages[0];

                    // Overwrite the signal MalformedMessage event we already made..
                    eventArgs = new SnmpMessageReceiverEventArgs()
                    {
                        Response = responseMessage,
                        EndPoint = (IPEndPoint)endPoint,
                        ProtocolConfigurationName = messageDetails.ProtocolConfigurationName
                    };
                }

                Messenger.TraceResponseDetails(eventArgs.EndPoint, state.Socket, eventArgs.Response, Instrumentation, true);


            }
            catch (SocketException se)
            {
                if (!AcceptableSocketErrors(se))
                {
                    throw;
                }
            }
            catch (ObjectDisposedException)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.LogError("[SnmpMessageReceiver.WaitAndDecodeResponse] Failed to decode response from {0}. {1}", localEp, e.Message);
            }
            finally
            {
                // Drops the entry once any response exists, whether or not the recorded details
                // were needed. An entry whose reply never decodes stays in the map.
                if ((eventArgs != null) && (eventArgs.Response != null))
                {
                    // no need to keep it any longer
                    RemoveFromMessageMap(eventArgs.Response.MessageId());
                }
            }

            return eventArgs;
        }

        #endregion

        #region Message Mapping For Privacy Passwords

        /// <summary>
        /// The value keeps the user, context name, privacy provider and configuration name of the
        /// request under its message id.
        /// </summary>
        void AddToMessageMap(ISnmpMessage request, string configurationName)
        {
            lock (messageMapLock)
            {
                messageMap.Add(request.MessageId(), new MessagePrivacyDetails(request.Parameters.UserName, request.Scope.ContextName, request.Privacy, configurationName));
            }
        }

        void RemoveFromMessageMap(int messageId)
        {
            lock (messageMapLock)
            {
                messageMap.Remove(messageId);
            }
        }

        MessagePrivacyDetails GetFromMessageMap(int messageId)
        {
            MessagePrivacyDetails detail;
            lock (messageMapLock)
            {
                messageMap.TryGetValue(messageId, out detail);
            }

            return detail;
        }
        #endregion

        #region Private Classes
        /// <summary>
        /// What a v3 request was sent with. User and PrivacyProvider rebuild the registry for the
        /// second parse, and ProtocolConfigurationName becomes the event's name.
        /// </summary>
        class MessagePrivacyDetails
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


        /// <summary>
        /// Per-socket receive state, passed as the async state object of every BeginReceiveFrom on
        /// that socket.
        /// </summary>
        class SocketAsyncState
        {
            public SocketAsyncState(Socket socket)
            {
                Socket = socket;
                Buffer = new byte[socket.ReceiveBufferSize];
            }
            public Socket Socket { get; }
            public byte[] Buffer { get; }
            /// <summary>
            /// Receive calls need an endpoint of the socket's own family to fill in with the
            /// sender, so each call gets a fresh wildcard endpoint.
            /// </summary>
            public EndPoint AnyEndPoint()
            {
                return new IPEndPoint(Socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            }
        }
        #endregion

    }  // End SnmpMessageReceiver
}  // End Namespace
