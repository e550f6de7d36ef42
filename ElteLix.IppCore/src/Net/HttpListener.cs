using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ElteLix.IppCore.Net
{
	/// <summary>
	/// Provides a simple, programmatically controlled HTTP listener.
	/// </summary>
	public sealed class HttpListener : IDisposable
	{
		private X509Certificate2 serverCertificate;
		private Dictionary<int, EndPointListener> endpointListeners = new Dictionary<int, EndPointListener>();
		/// <summary>
		/// 0 or 1, changed only with Interlocked, so each Start and Stop transition runs once even
		/// when called concurrently.
		/// </summary>
		private volatile int isListening;
		
		private BlockingCollection<HttpListenerContext> contextsReady;
		
		private readonly object startStopLock = new object();
		
		#region Win32 Error List
		const int ERROR_SHARING_VIOLATION = 32;
		const int ERROR_UNEXP_NET_ERR = 59;
		public const int ERROR_OPERATION_ABORTED = 995;
		#endregion

		/// <summary>
		/// Initializes a new instance of the HttpListener class.
		/// </summary>
		public HttpListener()
		{
			AuthenticationSchemes = System.Net.AuthenticationSchemes.Anonymous;
			Prefixes = new HttpListenerPrefixCollection(this);
		}

		/// <summary>
		/// Gets or sets the default TLS certificate.
		/// </summary>
		public X509Certificate2 ServerCertificate {
			get {
				return serverCertificate;
			}
			set {
				// A null value is allowed, but a server-side TLS handshake needs the private key.
				if (value != null && !value.HasPrivateKey) {
					throw new InvalidOperationException("Server certificate must have a private key.");
				}
				serverCertificate = value;
				Logger.Log("[HttpListener.ServerCertificate] new value: {0}", serverCertificate?.Subject ?? "(null)");
			}
		}

		/// <summary>
		/// Always true.
		/// </summary>
		public static bool IsSupported {
			get { return true; }
		}

		/// <summary>
		/// Gets or sets the AuthenticationSchemes to be used by HttpListener. (it is ignored)
		/// </summary>
		public AuthenticationSchemes AuthenticationSchemes { get; set; }

		/// <summary>
		/// Gets or sets the delegate called to determine what schemes should used for authentication of clients.
		/// The URI of the client's requests is provided, with other information, in the AuthenticationSchemeSelectorDelegate's paramters. (it is ignored)
		/// </summary>
		public AuthenticationSchemeSelector AuthenticationSchemeSelectorDelegate { get; set; }

		/// <summary>
		/// Gets or sets whether exceptions that occur when sending the response to the client are ignored. (it is ignored)
		/// </summary>
		public bool IgnoreWriteExceptions { get; set; }

		/// <summary>
		/// Gets whether the listener is running.
		/// </summary>
		public bool IsListening {
			get { return isListening != 0; }
		}

		/// <summary>
		/// Gets the Uniform Resource Identifier (URI) prefixes handled by this listener.
		/// </summary>
		public HttpListenerPrefixCollection Prefixes { get; private set; }

		/// <summary> (it is ignored)
		/// Gets or sets the realm, or resource partition, that is associated with this HttpListener object.
		/// </summary>
		public string Realm { get; set; }

		/// <summary>
		/// Forcibly stop a running HttpListener without calling Close.
		/// </summary>
		public void Abort()
		{
			Stop();
		}

		/// <summary>
		/// Halting a running HttpListener and close it.
		/// </summary>
		public void Close()
		{
			Stop();
		}

		/// <summary>
		/// Gets an incoming request. This method is blocking and returns a pending request.
		/// Raises HttpListenerException on cancellation (after Stop or Close)
		/// </summary>
		public HttpListenerContext GetContext()
		{
			try {
				// First() takes one context and stops. Once Stop has completed and disposed the
				// queue, or before Start creates it, the call throws and is reported as error 995.
				return contextsReady.GetConsumingEnumerable().First();
			} catch {
				//Added a similar error code to ObjectDisposedException(which is internal in mono).
				throw new HttpListenerException(ERROR_OPERATION_ABORTED);
			}
		}

		/// <summary>
		/// Starts listening on the given endpoints.
		/// </summary>
		public void Start()
		{
			lock (startStopLock)
			if (Interlocked.CompareExchange(ref isListening, 1, 0) == 0) {
				try {
					contextsReady = new BlockingCollection<HttpListenerContext>();
					foreach (var prefix in Prefixes) {
						var listenerPrefix = new ListenerPrefix(prefix);
						var ipaddress = ConvertToIPAddress(listenerPrefix.Host);
						int port = listenerPrefix.Port;
						// Only one EndPointListener is made per port, so its address and Secure
						// flag come from the first prefix listed for that port.
						if (!endpointListeners.ContainsKey(port)) {
							var endpoint = new EndPointListener(this, new System.Net.IPEndPoint(ipaddress, port), listenerPrefix.Secure);
							endpointListeners.Add(port, endpoint);
						}
					}
				} catch (Exception e) {
					// Undoes any endpoints already opened and frees the queue before the error is
					// reported.
					Stop();
					var socketException = e as SocketException;
					if (socketException?.SocketErrorCode == SocketError.AddressAlreadyInUse) {
						throw new HttpListenerException(ERROR_SHARING_VIOLATION);
					} else {
						throw new HttpListenerException(ERROR_UNEXP_NET_ERR, e.Message);
					}
				}
			}
		}

		/// <summary>
		/// Stops a started and not closed listener.
		/// </summary>
		public void Stop()
		{
			lock (startStopLock)
			if (Interlocked.CompareExchange(ref isListening, 0, 1) == 1) {
				foreach (var p in endpointListeners.Values) {
					p.Close();
				}
				endpointListeners.Clear();
				
				// Completing the queue wakes threads blocked in GetContext.
				contextsReady.CompleteAdding();
				contextsReady.Dispose();
			}
		}

		public void Dispose()
		{
			Stop();
		}
		
		internal void YieldContext(HttpListenerContext context)
		{
			// Throws if Stop has already completed or disposed the queue.
			contextsReady.Add(context);
		}
		
		static IPAddress ConvertToIPAddress(string hostname)
		{
			// "*" and "+" bind every local address.
			if (hostname == "*" || hostname == "+") {
				return Socket.OSSupportsIPv6 ? IPAddress.IPv6Any : IPAddress.Any;
			}
			
			IPAddress retval;
			if (IPAddress.TryParse(hostname, out retval))
				return retval;
			
			try {
				var hostent = Dns.GetHostEntry(hostname);
				// Uses the first IPv4 address, or else the first address returned. If the lookup
				// fails, it binds every address.
				return hostent?.AddressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? hostent.AddressList[0];
			} catch {
				return IPAddress.Any;
			}
		}
	}

}
