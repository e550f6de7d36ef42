/*
 * Packs several HTTP requests into one multipart request body and splits the multipart reply into
 * one status, header list and content per part. A new context becomes the calling thread's Current
 * and Dispose clears that slot, so code on the same thread can reach the batch without being
 * passed it. Each AddRequest appends a delimiter, the request line with headers, then the body.
 * EndBatching adds the closing delimiter and rewinds the buffer for sending.
 * ParseMultipartResponse groups reply lines between delimiters into ResponseMessage objects and,
 * by default, throws for the first part whose status is neither OK nor NotModified.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;

namespace ElteLix.PrintAgent.Communication
{
	public sealed class ChannelBatchingContext : IDisposable
	{
		/// <summary>
		/// Both separators below and the reply parsing use this boundary, so the request and the
		/// reply must share it.
		/// </summary>
		public const string Dilimiter = "66689419-A2DA-4DDC-8614-D5C542F18888";
		private static byte[] seperatorBytes;
		private static byte[] seperatorEnd;

		/// <summary>
		/// Each thread has its own slot, so a context is invisible to other threads.
		/// </summary>
		[ThreadStatic]
		private static ChannelBatchingContext current;

		private MemoryStream Buffer { get; set; }
		public bool BatchingEnded { get; private set; }
		public IEnumerable<ResponseMessage> ResponseMessages { get; private set; }
		public bool ShouldThrowHttpErrors { get; set; }

		static ChannelBatchingContext()
		{
			seperatorBytes = Encoding.UTF8.GetBytes(
				"\r\n--" + Dilimiter + "\r\nContent-Type: application/http; msgtype=request\r\n\r\n");
			seperatorEnd = Encoding.UTF8.GetBytes("\r\n--" + Dilimiter + "--\r\n");
		}

		/// <summary>
		/// For "HTTP/1.1 404 Not Found" the code group is "404" and the desc group is "Not Found".
		/// </summary>
		private static Regex httpStatusRegex = new Regex(
			@"^HTTP[^\s]+\s+(?<code>[\d]+)\s+(?<desc>.*)$", RegexOptions.IgnoreCase);

		public ChannelBatchingContext()
		{
			Buffer = new MemoryStream();
			this.ShouldThrowHttpErrors = true;
			// Replaces any earlier context on this thread without disposing it.
			ChannelBatchingContext.current = this;
		}

		public static ChannelBatchingContext Current
		{
			get
			{
				return ChannelBatchingContext.current;
			}
		}

		public void AddRequest(HttpWebRequest request, Stream content)
		{
			WriteDelimiter();
			WriteHeaders(request);
			WriteContent(content);
		}

		/// <summary>
		/// Call this once, after the last AddRequest. The returned stream is the context's own
		/// buffer at position 0.
		/// </summary>
		public Stream EndBatching()
		{
			WriteString(ChannelBatchingContext.seperatorEnd);

			this.BatchingEnded = true;

			Buffer.Position = 0;

			return Buffer;
		}

		private void WriteDelimiter()
		{
			WriteString(ChannelBatchingContext.seperatorBytes);
		}

		private void WriteHeaders(HttpWebRequest request)
		{
			WriteString(request.Method);
			WriteString(" ");
			WriteString(request.RequestUri.ToString());
			// ProtocolVersion 1.1 gives "HTTP/1.1".
			WriteString(" " + "HTTP/" + request.ProtocolVersion + "\r\n");

			foreach(string headerName in request.Headers.AllKeys)
			{
				WriteString(headerName + ": " + request.Headers[headerName] + "\r\n");
			}

			WriteString("\r\n");
		}

		private void WriteContent(Stream input)
		{
			// Copies from the input's current position to its end.
			input.CopyTo(Buffer);
		}

		private void WriteString(string str)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(str);
			WriteString(bytes);
		}

		private void WriteString(byte[] bytes)
		{
			Buffer.Write(bytes, 0, bytes.Length);
		}

		public void ParseMultipartResponse(HttpWebResponse response)
		{
			string body;
			using(var stream = response.GetResponseStream())
			{
				using(var reader = new StreamReader(stream))
				{
					body = reader.ReadToEnd();
				}
			}

			var responses = new List<ResponseMessage>();
			List<string> responseLines = null;

			// Trimmed text is used only for comparisons; the untrimmed line is what gets stored.
			foreach(var line in body.Split(new[] {"\r\n"}, StringSplitOptions.None))
			{
				string trimmedLine = line.Trim();
				// Blank lines are skipped only before a part's first line, so the blank line
				// between headers and body still reaches GetResponseMessage.
				if(string.IsNullOrWhiteSpace(trimmedLine) && (responseLines == null || responseLines.Count == 0))
					continue;

				if(string.Equals(trimmedLine, "--" + Dilimiter))
				{
					// The first delimiter opens the first part, and each later one closes the part
					// before it.
					if(responseLines != null)
					{
						responses.Add(GetResponseMessage(responseLines));
					}
					responseLines = new List<string>();
					continue;
				}

				if(string.Equals(trimmedLine, "--" + Dilimiter + "--"))
				{
					if(responseLines != null)
					{
						responses.Add(GetResponseMessage(responseLines));
						responseLines = null;
					}
					break;
				}

				// Text before the first delimiter is rejected.
				if(responseLines == null)
				{
					throw new InvalidOperationException("Expected --" + Dilimiter + " sequence");
				}

				responseLines.Add(line);
			}

			// If the body ends without the closing delimiter, the last open part is not added.
			ResponseMessages = responses;
			if(ShouldThrowHttpErrors)
			{
				// Only the first failing part is thrown. ResponseMessages is already set, so a
				// caller that catches it can still read every part.
				foreach(var ex in ResponseMessages.Select(r => r.GetHttpException()).Where(e => e != null))
				{
					throw ex;
				}
			}
		}

		/// <summary>
		/// A part is a status line, header lines up to the first blank line, then content. For
		/// ["HTTP/1.1 200 OK","A: b","","x","y"], headersEnd becomes 2, the headers are ["A: b"]
		/// and the content is "x\r\ny".
		/// </summary>
		private static ResponseMessage GetResponseMessage(IList<string> lines)
		{
			if(lines.Count == 0)
				throw new InvalidOperationException("Expected response headers");

			var matches = httpStatusRegex.Match(lines[0]);
			if(matches == null || !matches.Success)
				throw new InvalidOperationException("Expected HTTP status");

			var code = (HttpStatusCode)Int32.Parse(matches.Groups["code"].Value);
			var desc = matches.Groups["desc"].Value;

			int headersEnd = 1;
			while(headersEnd < lines.Count && !string.IsNullOrWhiteSpace(lines[headersEnd]))
			{
				headersEnd++;
			}

			string content = null;
			// Content stays null when there is no blank line or nothing follows it.
			if(headersEnd < lines.Count - 1)
			{
				content = string.Join("\r\n", lines.ToArray(), headersEnd + 1, lines.Count - headersEnd - 1);
			}

			return new ResponseMessage(code, desc, (IEnumerable<string>)lines.Skip(1).Take(headersEnd - 1), content);
		}

		public void Dispose()
		{
			ChannelBatchingContext.current = null;
		}

		public sealed class ResponseMessage
		{
			public HttpStatusCode StatusCode { get; private set; }
			public string StatusDescription { get; private set; }
			public IEnumerable<string> Headers { get; private set; }
			public string Content { get; private set; }

			public ResponseMessage(HttpStatusCode statusCode, string statusDescription, IEnumerable<string> headers, string content)
			{
				this.StatusCode = statusCode;
				this.StatusDescription = statusDescription;
				this.Headers = headers;
				this.Content = content;
			}

			/// <summary>
			/// Any code other than 200 or 304, including other 2xx codes, yields an exception.
			/// Codes below 500 give a ProtocolException and codes of 500 or more give a
			/// WebException, so 404 gives ProtocolException("HTTP/1.1 404 Not Found").
			/// </summary>
			public Exception GetHttpException()
			{
				switch(StatusCode)
				{
					case HttpStatusCode.OK:
					case HttpStatusCode.NotModified:
						return null;
				}

				int code = (int)this.StatusCode;
				string title = String.Format("HTTP/1.1 {0:D} {1}", code, StatusDescription);
				return code < 500
					? new ProtocolException(title)
					: new WebException(title, null, WebExceptionStatus.ProtocolError, null);
			}
		}
	}
}
