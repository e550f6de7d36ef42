/*
 * Opens a client WebSocket to an absolute URI, optionally through a proxy and with server
 * certificate checks switched off. ConnectAsync moves the shared _state from None to Connecting,
 * then runs one of two handshakes chosen by runtime. On the .NET Framework it sends an
 * HttpWebRequest, checks the 101 reply here and wraps the stream with
 * WebSocket.CreateClientWebSocket; elsewhere it uses ClientWebSocket. Either path sets Connected
 * only if the state is still Connecting, so a Dispose during the handshake surfaces as
 * ObjectDisposedException. Only then are the receiver and the open event started.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public class WebSocketClient : WebSocketBase
    {
        /// <summary>
        /// Mono reports version 4 as well, but its WebSocket.RegisterPrefixes throws
        /// PlatformNotSupportedException; Mono takes the ClientWebSocket path instead.
        /// </summary>
        private static readonly bool IsFrameworkRuntime = Environment.Version.Major == 4 && Type.GetType("Mono.Runtime") == null;

        /// <summary>
        /// Runs once per process before any instance exists. On the .NET Framework runtime it
        /// registers the ws/wss prefixes so WebRequest.Create can build the handshake request.
        /// </summary>
        static WebSocketClient()
        {
            if (IsFrameworkRuntime)
                WebSocket.RegisterPrefixes();
        }

        private readonly Uri _uri;
        private readonly IWebProxy _webProxy;
        /// <summary>
        /// When true, each handshake path installs ValidateServerCertificate, which accepts any
        /// certificate.
        /// </summary>
        private readonly bool _bypassServerCertificateCheck;

        private const int DefaultReceiveBufferSize = 16 * 1024;
        private const int DefaultClientSendBufferSize = 16 * 1024;

        /// <summary>
        /// Read when a handshake starts, so it must be set before ConnectAsync to apply to that
        /// connection.
        /// </summary>
        public TimeSpan KeepAliveInterval { get; set; } = WebSocket.DefaultKeepAliveInterval;

        /// <summary>
        /// A null or relative URI throws ArgumentException; the proxy and the flag are optional.
        /// </summary>
        public WebSocketClient(Uri uri, IWebProxy webProxy = null, bool bypassServerCertificateCheck = false)
        {
            if (uri == null || !uri.IsAbsoluteUri)
                throw new ArgumentException("invalid absolute uri");
            _uri = uri;
            _webProxy = webProxy;
            _bypassServerCertificateCheck = bypassServerCertificateCheck;
        }

        public async Task ConnectAsync()
        {
            // Only a caller that finds the state None proceeds. Disposed gives
            // ObjectDisposedException, and any other state means a connect already ran or is
            // running.
            var prevState = (WebSocketBaseState)Interlocked.CompareExchange(ref _state, value: (int)WebSocketBaseState.Connecting, comparand: (int)WebSocketBaseState.None);
            if(prevState == WebSocketBaseState.Disposed)
                throw new ObjectDisposedException(GetType().FullName);
            if(prevState != WebSocketBaseState.None)
                throw new InvalidOperationException("already started");

            try
            {
                // The .NET Framework runtime selects the handshake built on HttpWebRequest. Any
                // other runtime (Mono included) uses ClientWebSocket.
                if (IsFrameworkRuntime)
                    await ConnectAsync_FrameworkRuntime().ConfigureAwait(false);
                else
                    await ConnectAsync_NetCoreRuntime().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The error event goes out before Dispose and the rethrow, so a caller that does
                // not await the task still learns of the failure.
                RaiseErrorEvent(ex, "Connection Error");
                Dispose();
                throw;
            }

            // The receiver starts only once the state is Connected, and listeners of the open
            // event then see that state.
            StartReceiver();
            RaiseOpenEvent();
        }

        /// <summary>
        /// Delegates to the base CloseAsync with a null argument.
        /// </summary>
        public Task DisconnectAsync()
        {
            return CloseAsync(null);
        }

        private async Task ConnectAsync_NetCoreRuntime()
        {
            var net_ws = new ClientWebSocket();
            // Options have to be set before ClientWebSocket.ConnectAsync, because they cannot
            // change once it starts.
            net_ws.Options.KeepAliveInterval = this.KeepAliveInterval;
            net_ws.Options.Proxy = _webProxy;

            if (_bypassServerCertificateCheck)
            {
                // Found by reflection; if the options type has no such public property, the bypass
                // is skipped and default validation stays in place.
                var remoteCertValidation = net_ws.Options.GetType().GetProperty("RemoteCertificateValidationCallback", BindingFlags.Public | BindingFlags.Instance);
                RemoteCertificateValidationCallback certificateValidation = ValidateServerCertificate;
                if (remoteCertValidation != null)
                {
                    remoteCertValidation.SetValue(net_ws.Options, certificateValidation);
                }
            }

            await net_ws.ConnectAsync(_uri, CancellationToken.None);
            _innerWebSocket = net_ws;
            // The move from Connecting to Connected fails only if the state changed meanwhile, for
            // example through Dispose.
            if (Interlocked.CompareExchange(ref _state, value: (int)WebSocketBaseState.Connected, comparand: (int)WebSocketBaseState.Connecting) != (int)WebSocketBaseState.Connecting)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        private async Task ConnectAsync_FrameworkRuntime()
        {
            // Declared outside the try so the catch blocks can dispose a response that arrived but
            // then failed validation.
            HttpWebResponse response = null;
            try
            {
                var request = CreateAndConfigureRequest(_uri);

                var webResponse = await request.GetResponseAsync().ConfigureAwait(false);
                response = webResponse as HttpWebResponse;
                if (response == null)
                {
                    throw new InvalidOperationException("Null HttpWebResponse returned.");
                }
                // Throws WebSocketException unless the reply is a valid upgrade; returns the
                // server's subprotocol or null.
                string subprotocol = ValidateResponse(request, response);

                const int WebSocketClientSendBufferLength = 16 * 1024;
                const int WebSocketClientReceiveBufferLength = 16 * 1024; // must be bigger then max size of fragment

                // Wraps the upgraded response stream. A useZeroMaskingKey of false keeps random
                // masking keys on outgoing frames, and the internal buffer uses the same 16 KiB
                // sizes.
                _innerWebSocket = WebSocket.CreateClientWebSocket(
                                            response.GetResponseStream() ?? throw new InvalidOperationException("GetResponseStream null"),
                                            subprotocol,
                                            receiveBufferSize: WebSocketClientReceiveBufferLength,
                                            sendBufferSize: WebSocketClientSendBufferLength,
                                            keepAliveInterval: KeepAliveInterval,
                                            useZeroMaskingKey: false,
                                            internalBuffer: WebSocket.CreateClientBuffer(WebSocketClientReceiveBufferLength, WebSocketClientSendBufferLength));

                if (Interlocked.CompareExchange(ref _state, value: (int)WebSocketBaseState.Connected, comparand: (int)WebSocketBaseState.Connecting) != (int)WebSocketBaseState.Connecting)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }
            }
            catch (WebException ex)
            {
                ConnectExceptionCleanup(response);
                throw new WebSocketException("Connection failed", ex);
            }
            catch
            {
                ConnectExceptionCleanup(response);
                throw;
            }
        }

        private void ConnectExceptionCleanup(HttpWebResponse response)
        {
            response?.Dispose();
            Dispose();
        }

        private string ValidateResponse(HttpWebRequest request, HttpWebResponse response)
        {
            // Verify the HTTP Status code and description.Opening handshake requires
            // status code 101 so we ignore the Status Description.
            // This also protects against a 200 OK response from non-WS endpoints.
            if (response.StatusCode != HttpStatusCode.SwitchingProtocols)
            {
                throw new WebSocketException("Http status 101 'Switching Protocols' expected");
            }

            // Verify the Upgrade, Connection & Sec-WebSocket-Accept headers.
            string upgradeHeader = response.Headers["Upgrade"];
            if (!string.Equals(upgradeHeader, "websocket", StringComparison.OrdinalIgnoreCase))
            {
                throw new WebSocketException("Not a websocket upgrade");
            }

            string connectionHeader = response.Headers["Connection"];
            if (!string.Equals(connectionHeader, "Upgrade", StringComparison.OrdinalIgnoreCase))
            {
                throw new WebSocketException("Not a connection upgrade");
            }

            string acceptHeaderValue = response.Headers["Sec-WebSocket-Accept"];
            // The expected value is computed again from the key the request carried, and the
            // comparison ignores case.
            string expectedAcceptValue = CalculateSecWebSocketAcceptString(request.Headers["Sec-WebSocket-Key"]);
            if (!string.Equals(acceptHeaderValue, expectedAcceptValue, StringComparison.OrdinalIgnoreCase))
            {
                throw new WebSocketException("Invalid SecWebSocketAccept value");
            }

            // Checks for a valid protocol string in the response. Unlike HttpListener there isn't a GetRequestHeaderValues equivalent to validate against.
            // The request may contain multiple protocols. Validate any protocol found in the response.
            string secWebSocketProtocol = response.Headers["Sec-WebSocket-Protocol"];
            if (!string.IsNullOrWhiteSpace(secWebSocketProtocol))
            {
                return secWebSocketProtocol;
            }

            // No supported protocol was sent
            return null;
        }

        /// <summary>
        /// Only an HttpWebRequest can carry the handshake; any other WebRequest type throws
        /// InvalidOperationException.
        /// </summary>
        private HttpWebRequest CreateAndConfigureRequest(Uri uri)
        {
            if (!(WebRequest.Create(uri) is HttpWebRequest request))
            {
                throw new InvalidOperationException("WebRequest.Create failed.");
            }

            // Configure the request.
            request.Proxy = _webProxy;
            // A null callback leaves the default certificate validation in place.
            request.ServerCertificateValidationCallback = _bypassServerCertificateCheck ? new RemoteCertificateValidationCallback(ValidateServerCertificate) : null;

            return request;
        }

        /// <summary>
        /// Returns true for every certificate and every policy error; it is installed only when the
        /// bypass flag is set.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// Base64 of the SHA-1 hash over the key followed by a fixed handshake constant, the value
        /// a compliant server must return in Sec-WebSocket-Accept.
        /// </summary>
        private static string CalculateSecWebSocketAcceptString(string secWebSocketKey)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                const string Acceptance = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
                byte[] toHash = Encoding.UTF8.GetBytes(secWebSocketKey + Acceptance);
                return Convert.ToBase64String(sha1.ComputeHash(toHash));
            }
        }
    }
}
