/*
 * Keeps a JSON-RPC endpoint attached to a server over a WebSocket, answering requests the server
 * pushes and reconnecting by itself. Start opens a WebSocketClient and watches network address
 * changes. Error, close and network events go through ScheduleReconnect, whose one-shot timer runs
 * ReconnectCallback to rebuild the socket. Binary frames carry the routing handshake, which is
 * answered with the routing key, optional authorization and client info. Text frames are JSON-RPC
 * requests run on pool threads through the registered handlers, with replies sent on the same
 * socket. lockObj guards started, the socket and the timer during Start, Stop and reconnects.
 */
using Newtonsoft.Json;
using Evritro.Mps.JsonRpc.WebSockets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Evritro.Mps.JsonRpc
{
    public sealed class WebSocketExchangeClient : IWebSocketExchangeClient, IJsonRpcExchange, IDisposable
    {
        /// <summary>
        /// Shared across instances; each instance built without a clientChannel takes the next
        /// value, so the first such instance gets channel 1.
        /// </summary>
        static int autoIncrementClientChannel;

        /// <summary>
        /// Connected is true after the socket reaches the Connected state, and false after it
        /// closes or is torn down.
        /// </summary>
        public class ConnectionChangedEventArgs : EventArgs
        {
            public bool Connected { get; set; }
        }

        /// <summary>
        /// Set by Start and cleared by Stop, both under lockObj; the reconnect paths do nothing
        /// while it is false.
        /// </summary>
        private bool started;
        /// <summary>
        /// Null between Disconnect and the next Connect; Connect returns early while it is set.
        /// </summary>
        private WebSocketClient webSocketClient;
        /// <summary>
        /// Created by ScheduleReconnect and dropped after it fires or on Stop; a second schedule
        /// moves its due time instead of adding another reconnect.
        /// </summary>
        private Timer reconnectTimer;
        private readonly ExponentialBackoff exponentialBackoff = new ExponentialBackoff(1, 6);
        private readonly Func<WebProxy> proxyProvider;
        private readonly bool? bypassServerCertificateCheck;
        private readonly object lockObj = new object();
        private int lastConnectionState = 0;
        private int lastNetworkChange = Environment.TickCount;

        /// <summary>
        /// Both strings must be non-empty. The key gets a channel suffix: routingKey "plant" with
        /// clientChannel 3 becomes "plant#3", and without a clientChannel the shared counter
        /// supplies the number. A null proxyProvider becomes one that returns null.
        /// </summary>
        public WebSocketExchangeClient(string serverUri, string routingKey, Func<WebProxy> proxyProvider = default, bool? bypassServerCertificateCheck = default, int? clientChannel = default)
        {
            if (string.IsNullOrEmpty(serverUri))
                throw new ArgumentNullException(nameof(serverUri));
            if (string.IsNullOrEmpty(routingKey))
                throw new ArgumentNullException(nameof(routingKey));

            this.proxyProvider = proxyProvider ?? (() => null);
            this.bypassServerCertificateCheck = bypassServerCertificateCheck;
            ServerUri = serverUri;
            RoutingKey = $"{routingKey}#" + (clientChannel ?? Interlocked.Increment(ref autoIncrementClientChannel)).ToString();
            Name = RoutingKey;
            ReconnectDelayInSeconds = 2;

            Logger.Info("[WebSocketExchangeClient.ctor] Constructed with serverUri={0}, routingKey={1}, proxy={2}", ServerUri, RoutingKey, Proxy?.Address);
        }

        /// <summary>
        /// Fixes the proxy and leaves the certificate flag null, which Connect treats as false.
        /// </summary>
        public WebSocketExchangeClient(string serverUri, string routingKey, WebProxy proxy = default, int? clientChannel = default)
            : this(serverUri, routingKey, proxyProvider: () => proxy, default, clientChannel)
        {

        }

        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        public string ServerUri { get; }
        public string RoutingKey { get; }
        public WebProxy Proxy => proxyProvider();
        public int ReconnectDelayInSeconds { get; set; }
        public IAuthorizationProvider AuthorizationProvider { get; set; }
        /// <summary>
        /// AdditionalClientInfoProvider supplies the starting dictionary for the handshake's client
        /// info; FilterClientInfo may edit it after the address and version keys are added.
        /// </summary>
        public Func<IDictionary<string, string>> AdditionalClientInfoProvider { get; set; }
        public Action<IDictionary<string, string>> FilterClientInfo { get; set; }
        /// <summary>
        /// Copied to each new socket in Connect, so a change applies from the next connection.
        /// </summary>
        public TimeSpan? KeepAliveInterval { get; set; }

        /// <summary>
        /// Handlers are tried in the order added; the first non-null response answers the request.
        /// </summary>
        public void AddRemoteRequestHandler(IJsonRequestHandler handler)
        {
            ((IJsonRpcExchange)this).AddRemoteRequestHandler(handler);
        }

        /// <summary>
        /// Does nothing if already started. Connect only begins the handshake, so the client may
        /// not be connected yet on return. Address changes in the first 20 seconds are skipped
        /// because lastNetworkChange is reset here.
        /// </summary>
        public void Start()
        {
            lock (lockObj)
            {
                if (!started)
                {
                    started = true;
                    Connect();
                    lastNetworkChange = Environment.TickCount;
                    NetworkChange.NetworkAddressChanged += OnNetworkChanged;
                }
            }
        }

        /// <summary>
        /// Unsubscribes before tearing the socket down and disposes any pending timer; a callback
        /// that is already running sees started false and does nothing.
        /// </summary>
        public void Stop()
        {
            lock (lockObj)
            {
                if (started)
                {
                    started = false;
                    NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
                    Disconnect();
                    var timer = Interlocked.Exchange(ref reconnectTimer, null);
                    timer?.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Gives random whole-number multipliers whose upper bound doubles on each call, from 2 to
        /// the floor up to 2 to the ceiling.
        /// </summary>
        private class ExponentialBackoff
        {
            private readonly int _min;
            private readonly int _max;
            private readonly Random _random = new Random();

            private int _current;

            public ExponentialBackoff(int floor = 0, int ceiling = 6)
            {
                if (floor < 0 || ceiling < 0)
                {
                    throw new ArgumentException("'floor' and 'ceiling' must be positive number.");
                }

                // The arguments are exponents: floor 1 gives a bound of 2, ceiling 6 gives 64.
                _min = (1 << floor);
                _max = (1 << ceiling);

                Reset();
            }

            /// <summary>
            /// Called when a connection opens, so the next failure starts again at the smallest
            /// bound.
            /// </summary>
            public void Reset()
            {
                _current = _min;
            }

            /// <summary>
            /// Draws from 0 up to, but not including, the current bound, then doubles the bound up
            /// to the maximum. With bounds 2 and 64 the draws are below 2, 4, 8, 16, 32, then below
            /// 64. A draw of 0 retries at once.
            /// </summary>
            public int Next()
            {
                var value = _random.Next(minValue: 0, maxValue: _current);
                Logger.Info("[ExponentialBackoff.Next] Select a random value less than {0}. Result: {1}", _current, value);

                //cal the next backoff value and caches it
                _current = Math.Min(_max, _current * 2);
                return value;
            }
        }

        /// <summary>
        /// A negative delay means backoff: the draw times ReconnectDelayInSeconds, so a draw of 5
        /// with the default 2 waits 10 seconds. Nothing happens once stopped.
        /// </summary>
        private void ScheduleReconnect(int delayInSeconds = -1)
        {
            lock (lockObj)
            {
                if (started)
                {
                    if (delayInSeconds < 0)
                    {
                        delayInSeconds = exponentialBackoff.Next() * ReconnectDelayInSeconds;
                    }

                    Logger.Info("[WebSocketExchangeClient.ScheduleReconnect] Will reconnect in {0} seconds.", delayInSeconds);

                    // The timer is created without a due time; Change then arms it once, and -1
                    // disables any repeat.
                    if (reconnectTimer == null)
                        reconnectTimer = new Timer(ReconnectCallback);
                    reconnectTimer?.Change(delayInSeconds * 1000, -1);
                }
            }
        }

        /// <summary>
        /// Runs under lockObj. Disconnect comes first because Connect returns early while a socket
        /// is set; the timer is then dropped so that the next schedule creates a fresh one.
        /// </summary>
        private void ReconnectCallback(object state)
        {
            lock (lockObj)
            {
                if (started)
                {
                    Logger.Info("[WebSocketExchangeClient.Reconnect] Reconnecting...");
                    Disconnect();
                    Connect();
                    reconnectTimer?.Dispose();
                    reconnectTimer = null;
                }
            }
        }

        /// <summary>
        /// Handlers are attached before ConnectAsync, so no open or error event is missed. Its task
        /// is not awaited, so a failed handshake reaches this class only through the error event
        /// that ConnectAsync raises.
        /// </summary>
        private void Connect()
        {
            if (webSocketClient != null)
                return;

            webSocketClient = new WebSocketClient(new Uri(ServerUri), Proxy, bypassServerCertificateCheck ?? false);
            webSocketClient.OnOpen += WebSocketClient_OnOpen;
            webSocketClient.OnError += WebSocketClient_OnError;
            webSocketClient.OnClose += WebSocketClient_OnClose;
            webSocketClient.OnMessage += webSocketClient_OnMessage;
            if (KeepAliveInterval.HasValue)
                webSocketClient.KeepAliveInterval = KeepAliveInterval.Value;
            webSocketClient.ConnectAsync();
        }

        /// <summary>
        /// Detaches every handler before closing, so a deliberate teardown does not schedule
        /// another reconnect. It reports disconnected once the field is null.
        /// </summary>
        private void Disconnect()
        {
            if (webSocketClient != null)
            {
                webSocketClient.OnOpen -= WebSocketClient_OnOpen;
                webSocketClient.OnError -= WebSocketClient_OnError;
                webSocketClient.OnClose -= WebSocketClient_OnClose;
                webSocketClient.OnMessage -= webSocketClient_OnMessage;
                webSocketClient.DisconnectAsync();
                webSocketClient = null;
                UpdateConnectionState();
            }
        }

        private void WebSocketClient_OnOpen(object sender, EventArgs e)
        {
            exponentialBackoff.Reset();
            UpdateConnectionState();
        }

        private void WebSocketClient_OnError(object sender, Evritro.Mps.JsonRpc.WebSockets.ErrorEventArgs e)
        {
            Logger.Warning("[WebSocketExchangeClient.WebSocketClient_OnError] error: " + e.Message);

            // warning: OnError not always followed by OnClose
            // Therefore, detach OnClose, and re-connect manually
            if (webSocketClient != null)
                webSocketClient.OnClose -= WebSocketClient_OnClose;

            ScheduleReconnect();
        }

        /// <summary>
        /// Reports the drop before scheduling, so listeners hear of it even when the reconnect
        /// waits.
        /// </summary>
        private void WebSocketClient_OnClose(object sender, CloseEventArgs e)
        {
            Logger.Info("[WebSocketExchangeClient.WebSocketClient_OnClose] reason: " + e.Reason);
            UpdateConnectionState();
            int delayInSeconds = e.Reason == "Forbidden" ? 1800 : -1; // 30 minutes in case of unauthorized
            ScheduleReconnect(delayInSeconds);
        }

        private void webSocketClient_OnMessage(object sender, MessageEventArgs e)
        {
            // Text frames are JSON-RPC requests; several may run at once on pool threads, so
            // handlers must tolerate concurrent calls.
            if (e.IsText)
            {
                // move the heavy exection into ThreadPool's queue to unblock underlying receive millstone
                ThreadPool.QueueUserWorkItem(callBack:_ =>
                {
                    try
                    {
                        HandleMessage(e);
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged, and a request that throws gets no reply.
                        Logger.Error("[WebSocketExchangeClient.webSocketClient_OnMessage] Exception: {0}", ex.Message);
                    }
                });
            }
            else if (e.IsBinary)
            {
                // Binary frames are newline-separated: first the command, then an optional
                // subprotocol. For "RoutingKeyPlease\nabc" the subprotocol is "abc". Other
                // commands are ignored.
                var content = Encoding.UTF8.GetString(e.RawData);
                var lines = content.Split('\n');
                var command = lines.FirstOrDefault();
                var subprotocol = lines.Length > 1 ? lines[1] : null;

                if (command == "RoutingKeyPlease")
                {
                    // The reply has three lines: this routing line, the authorization text and the
                    // client info JSON. The provider gets the subprotocol when one was sent, and
                    // otherwise this line.
                    var routingInfo = "RoutingKey:" + RoutingKey;

                    // provide authorization info if authorizationProvider is not null
                    var authorizationInfo = AuthorizationProvider?.GetAuthorization(subprotocol ?? routingInfo);

                    var clientInfo = PrepareRoutingInfo();

                    // A null authorization becomes an empty line, which keeps the client info on
                    // the third line.
                    var message = string.Join("\n", routingInfo, authorizationInfo, clientInfo);
                    webSocketClient?.SendAsync(Encoding.UTF8.GetBytes(message));

                    Logger.Info("[WebSocketExchangeClient.webSocketClient_OnMessage] Connected to cloud with routing key: " + RoutingKey);
                }
            }
        }

        private void HandleMessage(MessageEventArgs e)
        {
            var request = JsonConvert.DeserializeObject<JsonRpcRequest>(e.ReadAsString());
            Logger.Info("[WebSocketExchangeClient.HandleMessage] {0}", request?.Method);

            // A JSON null body deserializes to a null request and is skipped.
            if (request == null)
            {
                Logger.Warning("[WebSocketExchangeClient.HandleMessage] Skip empty request.");
                return;
            }

            JsonRpcResponse response = null;
            foreach (var handler in requestHandlers)
            {
                if ((response = handler.Process(request)) != null)
                    break;
            }

            // No handler answered, so the reply is MethodNotFound under the request's id.
            if (response == null)
            {
                response = new JsonRpcResponse
                {
                    Id = request.Id,
                    Error = new JsonRpcError { Code = JsonRpcErrorCode.MethodNotFound, Message = "Method not found" },
                };
                var errmsg = $"[WebSocketExchangeClient.HandleMessage] Method '{request.Method}' not found.";
                if (request.Id != 0)
                    Logger.Error(errmsg);
                else
                    Logger.Warning(errmsg + " (broadcast message)");
            }

            // Id 0 marks a broadcast: it is handled but never answered, not even with an error.
            if (request.Id == 0)
            {
                Logger.Info("[WebSocketExchangeClient.HandleMessage] Broadcast message processed. Method:{0}", request.Method);
                return;
            }

            // send response
            var data = JsonConvert.SerializeObject(response, Defaults.SerializationSettings);
            webSocketClient?.SendAsync(data);
        }

        /// <summary>
        /// Swaps in 1 or 0 atomically and raises ConnectionChanged only on a change. Handlers run
        /// on the calling thread, which holds lockObj when the call comes from Disconnect.
        /// </summary>
        private void UpdateConnectionState()
        {
            int oldvalue = Interlocked.Exchange(ref lastConnectionState, webSocketClient?.State == WebSocketBaseState.Connected ? 1 : 0);
            if (lastConnectionState != oldvalue)
            {
                var handler = ConnectionChanged;
                var args = new ConnectionChangedEventArgs { Connected = lastConnectionState > 0 };
                handler?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Starts from the provider's dictionary or an empty one and writes IpAddress, Subnet and
        /// ConnectorVersion when known, replacing any values the provider gave. FilterClientInfo
        /// runs last, so it can still drop or change them. Returns one JSON object.
        /// </summary>
        private string PrepareRoutingInfo()
        {
            var connectorVersion = GetConnectorVersion();
            GetConnectorIpAndSubnet(out var ipAddress, out var subnet);
            IDictionary<string, string> additionalClientInfo = AdditionalClientInfoProvider?.Invoke() ?? new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(ipAddress))
                additionalClientInfo["IpAddress"] = ipAddress;
            if (!string.IsNullOrEmpty(subnet))
                additionalClientInfo["Subnet"] = subnet;
            if (!string.IsNullOrEmpty(connectorVersion))
                additionalClientInfo["ConnectorVersion"] = connectorVersion;

            FilterClientInfo?.Invoke(additionalClientInfo);

            return JsonConvert.SerializeObject(additionalClientInfo);
        }

        /// <summary>
        /// Any exception leaves both values null, so the keys are omitted instead of the handshake
        /// failing.
        /// </summary>
        private void GetConnectorIpAndSubnet(out string ipAddress, out string subnet)
        {
            //default
            ipAddress = subnet = null;

            try
            {
                // Falls back to GetLocalIpAddress when the lookup for ServerUri returns null.
                var localAddr = Utilities.GetLocalEndpoint(ServerUri, 2000) ?? Utilities.GetLocalIpAddress();
                var localIPv4 = Utilities.GetIPv4FromNetworkInterfaces(localAddr);
                if (localIPv4 != null)
                {
                    ipAddress = localIPv4.ToString();
                    subnet = Utilities.GetSubnetFromLocalAddress(localIPv4);
                }
            }
            catch
            {
                //suppress all exception
            }
        }

        /// <summary>
        /// File version of this library's own assembly; null when the attribute is absent, which
        /// omits the key.
        /// </summary>
        private string GetConnectorVersion()
        {
            var attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true);
            var attr = attrs.OfType<AssemblyFileVersionAttribute>().FirstOrDefault();

            return attr?.Version;
        }

        /// <summary>
        /// Reads started without the lock; ScheduleReconnect checks it again under lockObj. The
        /// zero delay used below fires the reconnect timer at once.
        /// </summary>
        private void OnNetworkChanged(object sender, EventArgs e)
        {
            if (!started)
                return;

            // skip changes in a short period as a workaround to mitigate event storm issue
            if (Math.Abs(Environment.TickCount - lastNetworkChange) < 20000)
            {
                Logger.Info("[WebSocketExchangeClient.OnNetworkChanged] Skip since too close to last check.");
                return;
            }
            // Each check restarts the 20-second window: after a check at 0 s, an event at 5 s is
            // skipped and one at 25 s runs.
            lastNetworkChange = Environment.TickCount;

            Logger.Info("[WebSocketExchangeClient.OnNetworkChanged] Checking connection...");

            // reconnect immediately when client is not connected
            if (webSocketClient?.State != WebSocketBaseState.Connected)
                ScheduleReconnect(0);
            else
                Logger.Info("[WebSocketExchangeClient.OnNetworkChanged] Connection is ok.");
        }

        JsonRpcResponse IJsonRpcExchange.SendToRemote(JsonRpcRequest request)
        {
            throw new NotImplementedException("Forward invoke not implemented");
        }

        void IJsonRpcExchange.AddRemoteRequestHandler(IJsonRequestHandler handler)
        {
            this.requestHandlers.Add(handler);
        }

        private readonly List<IJsonRequestHandler> requestHandlers = new List<IJsonRequestHandler>();

        public string Name { get; }

        /// <summary>
        /// check it is known websocket issue that results in exception "The stream has already been closed. The WebSocket state of 'System.Net.WebSockets.ArraySegment`1[System.Byte]' is 'Closed'"
        /// refer to https://github.com/dotnet/corefx/issues/27165
        /// </summary>
        public static bool WebSocketSupported => Environment.OSVersion.Platform != PlatformID.Win32NT || (Environment.OSVersion.Version >= new Version(6, 2)); //Win8

    }
}
