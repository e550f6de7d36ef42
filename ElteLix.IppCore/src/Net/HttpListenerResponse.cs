using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ElteLix.IppCore.Net
{
	/// <summary>
	/// The response to one request. The application sets the status and headers and calls Close;
	/// HttpConnection then writes it to the connection with WriteToWire.
	/// </summary>
	public sealed class HttpListenerResponse
	{
		readonly HttpListenerContext context;
		byte[] body = new byte[0];
		bool closed;

		internal HttpListenerResponse(HttpListenerContext context)
		{
			this.context = context;
			Headers = new WebHeaderCollection();
			StatusCode = (int)HttpStatusCode.OK;
			ContentLength64 = -1;
			KeepAlive = true;
		}

		public int StatusCode { get; set; }
		public string StatusDescription { get; set; }
		public string ContentType { get; set; }
		public long ContentLength64 { get; set; }
		public WebHeaderCollection Headers { get; }
		public bool KeepAlive { get; set; }

		/// <summary>
		/// Ends the response without a body.
		/// </summary>
		public void Close()
		{
			Close(new byte[0], false);
		}

		/// <summary>
		/// Ends the response with the given body. The response is sent by the connection thread
		/// after this returns, whatever willBlock says.
		/// </summary>
		public void Close(byte[] responseEntity, bool willBlock)
		{
			if (closed) return;
			closed = true;
			body = responseEntity ?? new byte[0];
			ContentLength64 = body.Length;
			context.SignalResponseReady();
		}

		/// <summary>
		/// Writes status line, headers and body. The connection is kept open only when both the
		/// response and the request allow it.
		/// </summary>
		internal void WriteToWire(Stream stream)
		{
			if (!context.Request.KeepAlive) {
				KeepAlive = false;
			}
			var description = StatusDescription ?? GetStatusDescription(StatusCode);
			var sb = new StringBuilder();
			sb.AppendFormat("HTTP/1.1 {0} {1}\r\n", StatusCode, description);
			if (ContentType != null) {
				Headers.SetInternal("Content-Type", ContentType);
			}
			Headers.SetInternal("Content-Length", body.Length.ToString());
			Headers.SetInternal("Date", DateTime.UtcNow.ToString("r"));
			if (!KeepAlive) {
				Headers.SetInternal("Connection", "close");
			}
			foreach (string name in Headers.AllKeys) {
				sb.AppendFormat("{0}: {1}\r\n", name, Headers[name]);
			}
			sb.Append("\r\n");
			var head = Encoding.UTF8.GetBytes(sb.ToString());
			stream.Write(head, 0, head.Length);
			stream.Write(body, 0, body.Length);
		}

		/// <summary>
		/// "NotFound" becomes "Not Found"; unknown codes get "Status".
		/// </summary>
		static string GetStatusDescription(int code)
		{
			var name = Enum.GetName(typeof(HttpStatusCode), code);
			return name == null ? "Status" : Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
		}
	}
}
