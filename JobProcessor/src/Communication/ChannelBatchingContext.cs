/*
 * Builds a multipart batch request body by appending serialized HTTP requests to an in-memory
 * buffer, then splits the multipart reply into per-request status, headers and content. Creating a
 * context makes it the calling thread's Current. Callers add requests with AddRequest, then call
 * EndBatching once to take the finished body as a stream, after which BatchingEnded is true.
 * ParseMultipartResponse cuts the reply at the boundary named in its Content-Type and turns each
 * part into a ResponseMessage. By default it throws one WebException joining the messages of every
 * failing part.
 */
namespace ElteLix.PrintAgent.Communication
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using ElteLix.PrintAgent.Logging;

    public sealed class ChannelBatchingContext : IDisposable
    {
        public const string Dilimiter = "66689419-A2DA-4DDC-8614-D5C542F18888";
        private static byte[] seperatorBytes;
        private static byte[] seperatorEnd;

        /// <summary>
        /// Each thread has its own copy, so Current on one thread never sees a context created on
        /// another.
        /// </summary>
        [ThreadStatic]
        private static ChannelBatchingContext current;
        private static Regex httpStatusRegex;

        static ChannelBatchingContext()
        {
            // Matches status lines such as "HTTP/1.1 404 Not Found", capturing code "404" and desc
            // "Not Found".
            httpStatusRegex = new Regex("^HTTP[^\\s]+\\s+(?<code>[\\d]+)\\s+(?<desc>.*)$", RegexOptions.IgnoreCase);
            // Each part starts with CRLF, the boundary line, a content-type header and a blank
            // line, so the request line written next opens the part body.
            seperatorBytes = Encoding.UTF8.GetBytes("\r\n--66689419-A2DA-4DDC-8614-D5C542F18888\r\nContent-Type: application/http; msgtype=request\r\n\r\n");
            // The closing boundary carries a trailing "--" and must come after the last part.
            seperatorEnd = Encoding.UTF8.GetBytes("\r\n--66689419-A2DA-4DDC-8614-D5C542F18888--\r\n");
        }

        public ChannelBatchingContext()
        {
            Buffer = new MemoryStream();
            ShouldThrowHttpErrors = true;
            // The newest context created on a thread replaces any earlier one as that thread's
            // Current.
            current = this;
        }

        public static ChannelBatchingContext Current
        {
            get
            {
                return current;
            }
        }

        private MemoryStream Buffer { get; set; }

        /// <summary>
        /// Becomes true after EndBatching or Dispose drops the buffer; AddRequest after that
        /// dereferences a null buffer.
        /// </summary>
        public bool BatchingEnded
        {
            get
            {
                return Buffer == null;
            }
        }

        public IEnumerable<ResponseMessage> ResponseMessages { get; private set; }

        public bool ShouldThrowHttpErrors { get; set; }

        /// <summary>
        /// The order is fixed: delimiter, header block, then body; the body is copied from the
        /// stream's current position to its end.
        /// </summary>
        public void AddRequest(HttpWebRequest request, Stream content)
        {
            WriteDelimiter();
            WriteHeaders(request);
            WriteContent(content);
        }

        /// <summary>
        /// Writes the closing boundary, copies the bytes into a fresh stream at position 0 and
        /// hands it to the caller, who then owns it; a second call finds the buffer null.
        /// </summary>
        public Stream EndBatching()
        {
            Buffer.Write(seperatorEnd, 0, seperatorEnd.Length);
            Buffer.Position = 0;

            var messageBinary = Buffer.ToArray();

            Buffer = new MemoryStream(messageBinary);
            var result = this.Buffer;
            Buffer = null;
            return result;
        }

        private void WriteDelimiter()
        {
            Buffer.Write(seperatorBytes, 0, seperatorBytes.Length);
        }

        private void WriteHeaders(HttpWebRequest request)
        {
            var headersTextBuilder = new System.Text.StringBuilder();
            // The request line carries only path and query; the host goes into the separate HOST
            // line below.
            headersTextBuilder.AppendFormat("{0} {1} HTTP/1.1\r\n", request.Method, request.RequestUri.PathAndQuery);
            headersTextBuilder.AppendFormat("HOST: {1}\r\n", request.Method, request.RequestUri.Host);
            // Headers are written as "name:value" without a space, and the blank line after them
            // ends the header block.
            foreach (var name in request.Headers.Keys)
            {
                headersTextBuilder.AppendFormat("{0}:{1}\r\n", name, request.Headers[(string)name]);
            }
            headersTextBuilder.Append("\r\n");
            WriteString(headersTextBuilder.ToString());
        }

        private void WriteContent(Stream input)
        {
            input.CopyTo(Buffer);
        }

        private void WriteString(string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);
            Buffer.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// When no quoted boundary parameter is found, the error is logged and ResponseMessages is
        /// left as it was.
        /// </summary>
        public void ParseMultipartResponse(HttpWebResponse response)
        {
            Match match = null;
            match = Regex.Match(response.ContentType, "boundary=\"(.+)\"", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                Logger.LogError("[ChannelBatchingContext.CheckMultipartResponse] Cannot find the Multipart boundary, ContentType:{0}", response.ContentType);
                return;
            }
            // Any line starting with "--boundary", including the closing "--boundary--", ends the
            // part gathered so far; lines after the last boundary are never turned into a message.
            var boundary = "--" + match.Groups[1].Value;
            var responseMessages = new List<ResponseMessage>();
            using (var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var buffer = new List<string>();
                string line = null;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
                    {
                        var responseMessage = GetResponseMessage(buffer);
                        if (responseMessage != null)
                        {
                            responseMessages.Add(responseMessage);
                        }
                        buffer.Clear();
                    }
                    else
                        buffer.Add(line);
                }
            }
            ResponseMessages = responseMessages;

            // With ShouldThrowHttpErrors set, a 2xx part and a 500 part still give a WebException
            // after ResponseMessages has been stored.
            if (ShouldThrowHttpErrors)
            {
                var errors = responseMessages.Select(r => r.GetHttpException()).Where(e => e != null);
                if (errors.Any())
                {
                    throw new WebException(string.Join("\r\n", errors.Select(e => e.Message).ToArray()), WebExceptionStatus.ProtocolError);
                }
            }
        }

        /// <summary>
        /// Example: lines ["Content-Type: application/http", "", "HTTP/1.1 200 OK", "Content-Type:
        /// text/plain", "", "hello"] skip to the status line, giving code 200 "OK", headers
        /// ["Content-Type: text/plain"] and content "hello".
        /// </summary>
        private static ResponseMessage GetResponseMessage(IList<string> lines)
        {
            var current = 0;
            if (lines.Count == 0)
                return null;

            var statusCode = -1;
            var statusDescription = (string)null;
            while (statusCode == -1 && current < lines.Count)
            {
                var match = httpStatusRegex.Match(lines[current++]);
                if (match.Success)
                {
                    statusCode = int.Parse(match.Groups["code"].Value);
                    statusDescription = match.Groups["desc"].Value;
                }
            }

            if (statusCode == -1)
            {
                Logger.LogError("[ChannelBatchingContext.ProcessMultipart] Cannot find the Http status line.");
                return null;
            }

            var headers = new List<string>();
            while (current < lines.Count)
            {
                var line = lines[current++];
                if (string.IsNullOrEmpty(line))
                    break;
                headers.Add(line);
            }

            // Remaining lines are rejoined with CRLF, so original line endings are normalised and
            // a trailing newline is lost.
            var content = string.Join("\r\n", lines.Skip(current).ToArray());

            return new ResponseMessage((HttpStatusCode)statusCode, statusDescription, headers, content);
        }

        /// <summary>
        /// Clears the thread's Current and frees a buffer that was never handed out by EndBatching.
        /// </summary>
        public void Dispose()
        {
            current = null;
            if (Buffer != null)
            {
                Buffer.Dispose();
                Buffer = null;
            }
        }

        public sealed class ResponseMessage
        {
            public ResponseMessage(HttpStatusCode statusCode, string statusDescription, IEnumerable<string> headers, string content)
            {
                StatusCode = statusCode;
                StatusDescription = statusDescription;
                Headers = headers;
                Content = content;
            }

            public HttpStatusCode StatusCode { get; private set; }
            public string StatusDescription { get; private set; }
            public IEnumerable<string> Headers { get; private set; }
            public string Content { get; private set; }

            /// <summary>
            /// Returns null for 2xx codes; otherwise the body becomes the message unless it is
            /// empty or over 4096 characters, in which case a line such as "404 Not Found" is used.
            /// </summary>
            public Exception GetHttpException()
            {
                if (StatusCode < HttpStatusCode.OK || StatusCode >= HttpStatusCode.MultipleChoices)
                {
                    var text = Content;
                    if (string.IsNullOrEmpty(text) || text.Length > 4096)
                    {
                        text = string.Format("{0} {1}", (int)StatusCode, StatusDescription);
                    }
                    return new WebException(text, WebExceptionStatus.ProtocolError);
                }
                return null;
            }
        }
    }
}
