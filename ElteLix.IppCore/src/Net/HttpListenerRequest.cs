using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace ElteLix.IppCore.Net
{
	/// <summary>
	/// Describes an incoming HTTP request. HttpConnection fills it from the request line, the
	/// header lines and FinishInitialization, then sets InputStream to the body.
	/// </summary>
	public sealed class HttpListenerRequest
	{
		readonly HttpListenerContext context;

		internal HttpListenerRequest(HttpListenerContext context)
		{
			this.context = context;
			Headers = new WebHeaderCollection();
			InputStream = Stream.Null;
			ProtocolVersion = HttpVersion.Version10;
			ContentLength64 = -1;
		}

		/// <summary>
		/// The body of the request; Stream.Null when it has none.
		/// </summary>
		public Stream InputStream { get; internal set; }

		public Uri Url { get; private set; }
		public string RawUrl { get; private set; }
		public WebHeaderCollection Headers { get; }
		public string HttpMethod { get; private set; }
		public Version ProtocolVersion { get; private set; }
		public IPEndPoint RemoteEndPoint { get; internal set; }
		public IPEndPoint LocalEndPoint { get; internal set; }
		public bool IsSecureConnection { get; internal set; }

		/// <summary>
		/// The Content-Length header, or -1 when the request has none.
		/// </summary>
		public long ContentLength64 { get; private set; }
		public bool IsChunked { get; private set; }
		public bool HasEntityBody => ContentLength64 > 0 || IsChunked;

		/// <summary>
		/// Keep-alive is the default for HTTP/1.1 and must be asked for in HTTP/1.0.
		/// </summary>
		public bool KeepAlive {
			get {
				var connection = Headers["Connection"] ?? "";
				if (connection.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0) return false;
				return ProtocolVersion >= HttpVersion.Version11 || connection.IndexOf("keep-alive", StringComparison.OrdinalIgnoreCase) >= 0;
			}
		}

		/// <summary>
		/// Parses "METHOD request-target HTTP/x.y". A bad line sets the context's error (400).
		/// </summary>
		internal void SetRequestLine(string requestLine)
		{
			var parts = requestLine.Split(' ');
			if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0 || !parts[2].StartsWith("HTTP/", StringComparison.Ordinal)) {
				SetError("Invalid request line");
				return;
			}
			Version version;
			if (!Version.TryParse(parts[2].Substring(5), out version) || version.Major != 1) {
				SetError("Invalid request line (version)");
				return;
			}
			HttpMethod = parts[0];
			RawUrl = parts[1];
			ProtocolVersion = version;
		}

		/// <summary>
		/// Adds one "Name: value" header line; throws on a line without a name.
		/// </summary>
		internal void AddHeader(string headerLine)
		{
			int colon = headerLine.IndexOf(':');
			if (colon <= 0)
				throw new ArgumentException("Bad header line");
			var name = headerLine.Substring(0, colon).Trim();
			var value = headerLine.Substring(colon + 1).Trim();
			var existing = Headers[name];
			Headers.SetInternal(name, existing == null ? value : existing + "," + value);
		}

		/// <summary>
		/// Called once the headers are read: builds Url from the Host header, reads the body framing
		/// and answers "Expect: 100-continue" on the connection. Returns false after setting the
		/// context's error.
		/// </summary>
		internal bool FinishInitialization(Stream stream)
		{
			var host = Headers["Host"];
			if (string.IsNullOrEmpty(host)) {
				if (ProtocolVersion >= HttpVersion.Version11) {
					SetError("Invalid host name");
					return false;
				}
				host = LocalEndPoint?.ToString() ?? "localhost";
			}

			string path = RawUrl, query = "";
			Uri absolute;
			if (RawUrl.IndexOf("://", StringComparison.Ordinal) > 0 && Uri.TryCreate(RawUrl, UriKind.Absolute, out absolute)) {
				host = absolute.Authority;
				path = absolute.AbsolutePath;
				query = absolute.Query;
			} else {
				int q = RawUrl.IndexOf('?');
				if (q >= 0) {
					path = RawUrl.Substring(0, q);
					query = RawUrl.Substring(q);
				}
			}
			try {
				Url = HttpListenerRequestUriBuilder.GetRequestUri(RawUrl, IsSecureConnection ? "https" : "http", host, Uri.UnescapeDataString(path), query);
			} catch {
				Url = null;
			}
			if (Url == null) {
				SetError("Invalid url");
				return false;
			}

			var transferEncoding = Headers["Transfer-Encoding"];
			if (transferEncoding != null) {
				if (transferEncoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) < 0) {
					SetError("Unsupported transfer encoding", 501);
					return false;
				}
				IsChunked = true;
			}
			var contentLength = Headers["Content-Length"];
			if (contentLength != null && !IsChunked) {
				long length;
				if (!long.TryParse(contentLength.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length) || length > int.MaxValue) {
					SetError("Invalid Content-Length");
					return false;
				}
				ContentLength64 = length;
			}

			if (string.Equals(Headers["Expect"], "100-continue", StringComparison.OrdinalIgnoreCase)) {
				var buf = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
				stream.Write(buf, 0, buf.Length);
				stream.Flush();
			}
			return true;
		}

		void SetError(string message, int status = 400)
		{
			context.ErrorMessage = message;
			context.ErrorStatus = status;
		}
	}
}
