/*
 * Serves HTTP requests arriving on one accepted socket, reusing the connection for at most 1024
 * requests. The constructor wraps the socket in a plain or TLS stream. Each loop pass in
 * ServeRequests parses a request with PrepareRequest and then either hands the context to the
 * listener's queue or passes it to SendError. It then blocks until the handler signals the
 * response is ready and writes that response on the same stream. The stream field is shared state:
 * UpgradeToTlsWhenRequested can swap it for an SslStream mid-connection, so later requests are
 * read over TLS. The socket closes on transport failure, a send or body-read error, or when
 * keep-alive is off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;

namespace ElteLix.IppCore.Net
{
	internal sealed class HttpConnection
	{
		Socket sock;
		Stream stream;
		bool secure;
		X509Certificate cert;
		HttpListener httpListener;
		
		public HttpConnection(HttpListener httpListener, Socket sock, bool secure, X509Certificate cert)
		{
			this.httpListener = httpListener;
			this.sock = sock;
			// A read that waits longer than this fails with an IOException wrapping a TimedOut
			// SocketException, which PrepareRequest logs as an idle close and turns into
			// TransportError.
			this.sock.ReceiveTimeout = 15*1000; // timeout 15 s
			this.secure = secure;
			this.cert = cert;

			if (!secure) {
				// The stream does not own the socket, so CloseSocket shuts down and closes the
				// socket separately.
				stream = new NetworkStream(sock, false);
			} else {
				var newStream = new SslStream(new NetworkStream(sock, false));
				// The TLS handshake runs synchronously here, so construction blocks until the
				// client completes it; no client certificate is requested and revocation is not
				// checked.
				newStream.AuthenticateAsServer(cert, false, (SslProtocols)System.Net.ServicePointManager.SecurityProtocol, false);
				stream = newStream;
			}
		}
		
		internal void ServeRequests()
		{
			for (int i = 0; i < 1024; ++i) { //Don't allow more than 1024 reuses until allowing this method to exit.
				var httpListenerContext = new HttpListenerContext {
					Reuses = i
				};
				httpListenerContext.Request.LocalEndPoint = this.LocalEndPoint;
				httpListenerContext.Request.RemoteEndPoint = this.RemoteEndPoint;
				httpListenerContext.Request.IsSecureConnection = this.IsSecure;
				var prepareResult = PrepareRequest(httpListenerContext);
				switch (prepareResult) {
					case PrepareRequestState.ResponseSent:
						// UpgradeToTlsWhenRequested has already written its own replies, so there
						// is nothing to wait for or send; the next pass reads the next request
						// over the new TLS stream.
						continue;
					case PrepareRequestState.OK:
						YieldHttpListenerContext(httpListenerContext);
						break;
					case PrepareRequestState.Error:
						SendError(httpListenerContext);
						break;
					default:
						// Reached for ConnectionClosed and TransportError; after ++i the value
						// exceeds 1024, so the loop exits and the socket is closed.
						i = 32767; //Stop handling this connection.
						continue;
				}

				// The input stream is closed only after this wait, so the handler can still read
				// the request body until it signals.
				httpListenerContext.WaitForResponse(-1); //When response is ready, SignalResponseReady is called. Wait it indefinitely.
				httpListenerContext.Request.InputStream.Close();
				if (!WriteResponse(httpListenerContext)) {
					Logger.Log("[HttpConnection.ServeRequests] Close connection due to an error on send.");
					break;
				}

				// After a failed body read, the connection ends rather than parsing a next request
				// from a stream at an unknown position.
				if (httpListenerContext.Request.InputStream is ReadonlyStream
					&& (httpListenerContext.Request.InputStream as ReadonlyStream).HasError) {
					Logger.Log("[HttpConnection.ServeRequests] Close connection due to an error in reading request.");
					break;
				}

				if ((!httpListenerContext.Response.KeepAlive) ||
				   (string.Compare(httpListenerContext.Response.Headers["Connection"], "close", StringComparison.OrdinalIgnoreCase) == 0)) {
					Logger.Log("[HttpConnection.ServeRequests] Close connection as instructed.");
					break;
				}
			}
			CloseSocket();
		}
		
		
		PrepareRequestState PrepareRequest(HttpListenerContext context)
		{
			try {
				// A null or empty first line is taken as the peer closing the connection.
				var request_line = stream.ReadLine();
				if (string.IsNullOrEmpty(request_line)) {
					return PrepareRequestState.ConnectionClosed;
				}
				
				context.Request.SetRequestLine(request_line);
				// SetRequestLine reports a malformed line through context.ErrorMessage instead of
				// throwing.
				if (!string.IsNullOrEmpty(context.ErrorMessage)) {
					return PrepareRequestState.Error;
				}
				
			} catch (IOException ioex) {
				var sockex = ioex.InnerException as SocketException;
				if (sockex?.SocketErrorCode == SocketError.TimedOut) {
					Logger.Log("[HttpConnection.PrepareRequest] Idle connection closed - timed out");
				} else {
					Logger.Log("[HttpConnection.PrepareRequest] Transport error: {0}", ioex.Message);
				}
				return PrepareRequestState.TransportError;
				
			} catch {
				context.ErrorMessage = "Bad request";
				context.ErrorStatus = 400;
				return PrepareRequestState.Error;
			}
			
			// Read request headers
			try {
				// Headers end at the first empty line; the count bounds how many header lines one
				// request may send.
				for (var i = 0; i < 32767; ++i) {
					var line = stream.ReadLine();
					if (string.IsNullOrEmpty(line))
						break;
					context.Request.AddHeader(line);
				}
			} catch (Exception ex) {
				context.ErrorMessage = ex.Message;
				context.ErrorStatus = 400;
				return PrepareRequestState.Error;
			}
			
			// ready to read entity-body.
			if (!context.Request.FinishInitialization(stream)) {
				return PrepareRequestState.Error;
			}
			
			Logger.Log("[HttpConnection.PrepareRequest] request header parsed, reuses: {0}, uri: {1}", context.Reuses, context.Request.Url);
			
			//Upgrade to TLS
			if (UpgradeToTlsWhenRequested(context.Request)) {
				//Client is requesting to update connection, and it should be handled if any
				return PrepareRequestState.ResponseSent;
			}

			//If the request url does not match any of listener prefixs, it's an invalid request.
			if (MatchListenerPrefixs(context.Request.Url, httpListener.Prefixes.Select(x => new ListenerPrefix(x))) == null) {
				// A URL matching no registered prefix, including a null Url, gets 400 before any
				// handler sees it.
				context.ErrorMessage = "Invalid host";
				context.ErrorStatus = 400;
				return PrepareRequestState.Error;
			}

			// No body gives Stream.Null, a positive Content-Length gives a stream bounded to that
			// many bytes, otherwise a chunked body gets a chunk-decoding stream.
			if (!context.Request.HasEntityBody) {
				context.Request.InputStream = Stream.Null;
			} else if (context.Request.ContentLength64 > 0) {
				context.Request.InputStream = new RequestStream(stream, context.Request.ContentLength64);
			} else if (context.Request.IsChunked) {
				context.Request.InputStream = new RequestStreamChunked(stream);
			}
			
			Logger.Log("[HttpConnection.PrepareRequest] request prepared. content-length={0}, isChunked={1}",
					   context.Request.ContentLength64,
					   context.Request.IsChunked);

			return PrepareRequestState.OK;
		}
		
		bool UpgradeToTlsWhenRequested(HttpListenerRequest Request)
		{
			// The Connection header must equal "Upgrade" exactly, case included.
			if (Request.Headers["Connection"] == "Upgrade") {
				var upgrade_request = Request.Headers["Upgrade"] ?? "";
				// Tokens are not trimmed: "TLS/1.0, HTTP/1.1" splits into "TLS/1.0" and "
				// HTTP/1.1", so only a TLS token with no leading space matches.
				var parts = upgrade_request.Split(',');
				if (parts.Any(x => x.StartsWith("TLS", StringComparison.OrdinalIgnoreCase))) {
					Logger.Log("[HttpConnection.UpgradeToTlsWhenRequested] connection upgrade detected");
					
					Logger.Log("[HttpConnection.UpgradeToTlsWhenRequested] agree to upgrade...");
					var upgraded_response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: TLS/1.0, HTTP/1.1\r\nConnection: Upgrade\r\n\r\n";
					var buf = Encoding.UTF8.GetBytes(upgraded_response);
					// The 101 goes out in plain text on the old stream and is flushed before the
					// handshake, since the client starts TLS only after receiving it.
					stream.Write(buf, 0, buf.Length);
					stream.Flush();
					
					Logger.Log("[HttpConnection.UpgradeToTlsWhenRequested] switching to tls...");
					// The SslStream wraps the current stream, not the raw socket.
					var newStream = new SslStream(stream);
					newStream.AuthenticateAsServer(cert, false, (SslProtocols)System.Net.ServicePointManager.SecurityProtocol, false);
					Logger.Log("[HttpConnection.UpgradeToTlsWhenRequested] tls established.");

					//Reply to HTTP OPTIONS request from exchange
					var options_response = "HTTP/1.1 200 OK\r\nContent-Length: 0\r\nAllow: GET,POST,PUT\r\n\r\n";
					// This 200 answers the request that carried the upgrade headers, now over TLS;
					// that request is never queued for a handler.
					var options_buf = Encoding.UTF8.GetBytes(options_response);
					newStream.Write(options_buf, 0, options_buf.Length);
					newStream.Flush();
					Logger.Log("[HttpConnection.UpgradeToTlsWhenRequested] replied to OPTIONS request as 200 OK.");

					// Replace stream
					stream = newStream;
					// Later contexts pick this up through IsSecure as IsSecureConnection.
					secure = true;
					return true;
				}
			}
			return false;
		}
		
		void YieldHttpListenerContext(HttpListenerContext context)
		{
			httpListener.YieldContext(context);
		}
		
		bool WriteResponse(HttpListenerContext context)
		{
			try {
				// Any exception while writing or flushing yields false, which ends the connection
				// in ServeRequests.
				context.Response.WriteToWire(stream);
				stream.Flush();
				Logger.Log("[HttpConnection.WriteResponse] response sent.");
				return true;
			} catch {
				return false;
			}
		}
		
		/// <summary>
		/// Only prefixes on the URI's port qualify. When the URI host is a DNS name, a prefix whose
		/// host is also a DNS name must equal it exactly, while IP or wildcard hosts pass. The
		/// prefix path must start the decoded path, or that path with a slash appended:
		/// "/ipp/print" matches a prefix path "/ipp/print/". The longest matching path wins.
		/// </summary>
		static ListenerPrefix MatchListenerPrefixs(Uri uri, IEnumerable<ListenerPrefix> prefixs)
		{
			ListenerPrefix bestPrefix = null;
			if (uri == null) {
				return bestPrefix;
			}
			String uri_host = uri.Host;
			bool isLocalDns = Uri.CheckHostName(uri_host) == UriHostNameType.Dns;
			int uri_port = uri.Port;
			string uri_path = System.Net.WebUtility.UrlDecode(uri.AbsolutePath);
			string path_slash = uri_path[uri_path.Length - 1] == '/' ? uri_path : uri_path + "/";
			ListenerPrefix firstMatch = null;
			int bestMatch = -1;
			
			if (uri_host != null && uri_host.Length > 0) {
				
				foreach (var prefix in prefixs) {
					string path = prefix.Path;
					// Equal length is not skipped, so a later prefix with the same path length
					// replaces an earlier match.
					if (path.Length < bestMatch) { continue; } //Skip ones that cannot be the best
					if (prefix.Port != uri_port) { continue; }

					if (isLocalDns) {
						string prefix_host = prefix.Host;
						if (Uri.CheckHostName(prefix_host) == UriHostNameType.Dns)
							if (prefix_host != uri_host) {
								continue;
							}
					}

					if ((uri_path.StartsWith(path) || path_slash.StartsWith(path))) {
						bestMatch = path.Length;
						firstMatch = prefix;
						bestPrefix = prefix;
					}
				}
				
				if (bestMatch != -1) {
					return firstMatch;
				}
			}
			
			return null;
		}
		
		public bool IsClosed {
			// CloseSocket nulls sock, so this turns true once the connection has been closed.
			get { return sock == null; }
		}
		
		public System.Net.IPEndPoint LocalEndPoint {
			get {
				return (System.Net.IPEndPoint)sock.LocalEndPoint;
			}
		}

		public System.Net.IPEndPoint RemoteEndPoint {
			get {
				return (System.Net.IPEndPoint)sock.RemoteEndPoint;
			}
		}

		public bool IsSecure {
			get { return secure; }
		}
		
		public void Close()
		{
			CloseSocket();
		}
		
		void SendError(HttpListenerContext context, string msg, int status)
		{
			try {
				var response = context.Response;
				// A zero status becomes 400; the response body is always empty.
				response.StatusCode = status == 0 ? (int)System.Net.HttpStatusCode.BadRequest : status;
				byte[] bytes = new byte[0];
				response.Close (bytes, false);
			} catch {}
		}
		
		void SendError(HttpListenerContext context)
		{
			SendError(context, context.ErrorMessage, context.ErrorStatus);
		}
		
		void CloseSocket()
		{
			if (sock == null)
				return;
			
			try {
				// Shutting down the send side first signals end of data to the peer; failures are
				// ignored and the finally block still closes and nulls the socket, so later calls
				// return early.
				sock.Shutdown (SocketShutdown.Send);
			} catch {
				
			} finally {
				sock.Close ();
				sock = null;
			}
		}

		enum PrepareRequestState
		{
			OK, ConnectionClosed, TransportError, Error, ResponseSent
		}
	}

}
