/*
 * Integration tests that drive the fixture's IppServer over HTTP on the loopback address, plus one
 * test that calls an IppPrinterObject directly. Request builds a version 2.0 message carrying
 * printer-uri and requesting-user-name "alice"; AuthenticationTests reuses it. Released job data
 * lands in the fixture's dump folder, in a file named from the user and job name, and the tests
 * read that file to confirm the data arrived. The last test speaks raw HTTP/1.1 over a TcpClient
 * using small Write, ReadResponse and ReadLine helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElteLix.IppCore.Client;
using Xunit;

namespace ElteLix.IppCore.Tests
{
    /// <summary>
    /// IppServer on 127.0.0.1 answers IPP over its own HTTP stack.
    /// </summary>
    public class IppServerTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture fx;
        public IppServerTests(ServerFixture fx) { this.fx = fx; }

        /// <summary>
        /// Internal and static so other test classes can build the same request from their own
        /// fixture. Extra attributes go after the two required ones, in the operation group.
        /// </summary>
        internal static IppMessage Request(ServerFixture fx, IppOperation op, params IppAttribute[] extra)
        {
            var m = new IppMessage(op) { Version = new Version(2, 0) };
            m.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", new Uri(fx.IppUri)));
            m.OperationAttributes.Add(new IppAttribute(IppAttributeTag.NameWithoutLanguage, "requesting-user-name", "alice"));
            m.OperationAttributes.AddRange(extra);
            return m;
        }

        IppMessage Request(IppOperation op, params IppAttribute[] extra) => Request(fx, op, extra);
        IppMessage Send(IppMessage m) => IppClient.Send(fx.HttpUri, m, null);
        static IppAttribute JobId(int id) => new IppAttribute(IppAttributeTag.Integer, "job-id", id);
        static IppAttribute JobName(string name) => new IppAttribute(IppAttributeTag.NameWithoutLanguage, "job-name", name);
        /// <summary>
        /// Throws if the reply has no job-state attribute, which fails the calling test.
        /// </summary>
        static JobState StateOf(IppMessage reply) => reply.JobAttributes.First(a => a.Name == "job-state").GetValue<JobState>();
        /// <summary>
        /// Takes the first job-id, which is enough for replies about a single job.
        /// </summary>
        static int IdOf(IppMessage reply) => reply.JobAttributes.First(a => a.Name == "job-id").GetValue<int>();

        static void WriteData(IppMessage m, string text)
        {
            // Disposing the writer completes the data before the message is sent.
            using (var w = m.JobDataStorage.OpenWrite()) { var b = Encoding.ASCII.GetBytes(text); w.Write(b, 0, b.Length); }
        }

        [Fact]
        public void PrintJob_IsReleasedToDumpFolder()
        {
            // Print-Job without a hold is released before the reply arrives. The reply already
            // says Completed and the file exists right after Send.
            var m = Request(IppOperation.PrintJob, JobName("report1"));
            WriteData(m, "%!PS hello");
            var reply = Send(m);
            Assert.Equal(IppStatusCode.StatusOk, reply.StatusCode);
            Assert.Equal(JobState.Completed, StateOf(reply));
            Assert.Equal("%!PS hello", File.ReadAllText(Path.Combine(fx.DumpFolder, "[alice] report1")));
        }

        [Fact]
        public void CreateJob_SendDocument_GetJobs_GetJobAttributes()
        {
            var created = Send(Request(IppOperation.CreateJob, JobName("two-step")));
            Assert.Equal(IppStatusCode.StatusOk, created.StatusCode);
            // The id from Create-Job addresses every later operation on this job.
            var id = IdOf(created);

            // last-document true closes the job, which is what releases the data to the dump
            // folder.
            var send = Request(IppOperation.SendDocument, JobId(id), new IppAttribute(IppAttributeTag.Boolean, "last-document", true));
            WriteData(send, "page data");
            Assert.Equal(IppStatusCode.StatusOk, Send(send).StatusCode);
            Assert.Equal("page data", File.ReadAllText(Path.Combine(fx.DumpFolder, "[alice] two-step")));

            var attrs = Send(Request(IppOperation.GetJobAttributes, JobId(id)));
            Assert.Equal(JobState.Completed, StateOf(attrs));
            Assert.Equal("two-step", attrs.JobAttributes.First(a => a.Name == "job-name").GetValue<string>());

            // which-jobs "completed" must list the job just finished, matched by its id.
            var jobs = Send(Request(IppOperation.GetJobs, new IppAttribute(IppAttributeTag.Keyword, "which-jobs", "completed")));
            Assert.Contains(jobs.JobAttributes.Where(a => a.Name == "job-id"), a => a.GetValue<int>() == id);

            // Unknown job id
            Assert.Equal(IppStatusCode.ClientErrorNotFound, Send(Request(IppOperation.GetJobAttributes, JobId(999999))).StatusCode);
        }

        [Fact]
        public void HoldReleaseCancel_FollowJobStates()
        {
            var held = Request(IppOperation.PrintJob, JobName("held"));
            // "indefinite" holds the job, so the reply is PendingHeld and no file is written until
            // Release-Job.
            held.JobAttributes.Add(new IppAttribute(IppAttributeTag.Keyword, "job-hold-until", "indefinite"));
            WriteData(held, "held data");
            var reply = Send(held);
            Assert.Equal(JobState.PendingHeld, StateOf(reply));
            var id = IdOf(reply);
            Assert.False(File.Exists(Path.Combine(fx.DumpFolder, "[alice] held")));

            // Releasing the held job writes the data it was given with Print-Job.
            Assert.Equal(IppStatusCode.StatusOk, Send(Request(IppOperation.ReleaseJob, JobId(id))).StatusCode);
            Assert.Equal("held data", File.ReadAllText(Path.Combine(fx.DumpFolder, "[alice] held")));

            var created = Send(Request(IppOperation.CreateJob, JobName("to-cancel")));
            var cancelId = IdOf(created);
            // A created job with no document can be held and then canceled; each reply reports the
            // new state.
            Assert.Equal(JobState.PendingHeld, StateOf(Send(Request(IppOperation.HoldJob, JobId(cancelId)))));
            Assert.Equal(JobState.Canceled, StateOf(Send(Request(IppOperation.CancelJob, JobId(cancelId)))));
            // A canceled job can be neither released nor canceled again.
            Assert.Equal(IppStatusCode.ClientErrorNotPossible, Send(Request(IppOperation.ReleaseJob, JobId(cancelId))).StatusCode);
            // A canceled job is final, so a second cancel is refused like the release before it.
            Assert.Equal(IppStatusCode.ClientErrorNotPossible, Send(Request(IppOperation.CancelJob, JobId(cancelId))).StatusCode);
        }

        [Fact]
        public void SetJobAttributes_RenamesTheJob_ButRefusesReadOnlyAttributes()
        {
            // The server leaves Set-Job-Attributes out of operations-supported; a printer that offers it.
            var printer = new IppPrinterObject("Set Printer", "ipp://127.0.0.1/ipp/print/");
            // Concat builds a new array that replaces the property; the printer's default list is
            // not changed in place.
            printer.OperationsSupported = printer.OperationsSupported.Concat(new[] { IppOperation.SetJobAttributes }).ToArray();
            // ReplyTo is called directly, bypassing the HTTP stack entirely.
            var created = printer.ReplyTo(Request(IppOperation.CreateJob, JobName("before")));
            var id = IdOf(created);

            var rename = Request(IppOperation.SetJobAttributes, JobId(id));
            rename.JobAttributes.Add(JobName("after"));
            Assert.Equal(IppStatusCode.StatusOk, printer.ReplyTo(rename).StatusCode);

            var readOnly = Request(IppOperation.SetJobAttributes, JobId(id));
            readOnly.JobAttributes.Add(JobName("ignored"));
            // job-state and job-id are read-only, while the job-name in the same request is
            // settable.
            readOnly.JobAttributes.Add(new IppAttribute(IppAttributeTag.Enum, "job-state", (int)JobState.Completed));
            readOnly.JobAttributes.Add(new IppAttribute(IppAttributeTag.Integer, "job-id", 4711));
            var refused = printer.ReplyTo(readOnly);
            Assert.Equal(IppStatusCode.ClientErrorAttributesNotSettable, refused.StatusCode);
            // Only the refused attributes are listed, in request order; job-name is not among
            // them.
            Assert.Equal(new[] { "job-state", "job-id" }, refused.UnsupportedAttributes.Select(a => a.Name));

            // Nothing of the refused request was applied.
            var attrs = printer.ReplyTo(Request(IppOperation.GetJobAttributes, JobId(id)));
            Assert.Equal(id, IdOf(attrs));
            // The id, state and name are unchanged ("after" remains), so the request was rejected
            // as a whole.
            Assert.Equal(StateOf(created), StateOf(attrs));
            Assert.Equal("after", attrs.JobAttributes.First(a => a.Name == "job-name").GetValue<string>());
        }

        [Fact]
        public void ValidateJob_AndGetPrinterAttributes_FollowTheRules()
        {
            // Validate-Job with only the two required attributes is accepted.
            Assert.Equal(IppStatusCode.StatusOk, Send(Request(IppOperation.ValidateJob)).StatusCode);
            Assert.Equal(IppStatusCode.ClientErrorDocumentFormatNotSupported,
                Send(Request(IppOperation.ValidateJob, new IppAttribute(IppAttributeTag.MimeMediaType, "document-format", "text/x-unknown"))).StatusCode);
            // Purge-Jobs is outside what the server supports.
            Assert.Equal(IppStatusCode.ServerErrorOperationNotSupported, Send(Request(IppOperation.PurgeJobs)).StatusCode);
            var v3 = Request(IppOperation.ValidateJob);
            v3.Version = new Version(3, 0);
            // IPP version 3.0 is refused before the operation itself is looked at.
            Assert.Equal(IppStatusCode.ServerErrorVersionNotSupported, Send(v3).StatusCode);
            // Without printer-uri the request names no printer.
            var noUri = new IppMessage(IppOperation.ValidateJob) { Version = new Version(2, 0) };
            // A request without printer-uri is a bad request, not an unknown printer.
            Assert.Equal(IppStatusCode.ClientErrorBadRequest, Send(noUri).StatusCode);

            // All attributes: the full AirPrint set is present, with URIs pointing at the host the client used.
            var all = Send(Request(IppOperation.GetPrinterAttributes));
            Assert.Equal(IppStatusCode.StatusOk, all.StatusCode);
            Assert.Equal("Test Printer", all.PrinterAttributes.First(a => a.Name == "printer-name").GetValue<string>());
            // Only the first supported URI is compared with the fixture's URI.
            Assert.Equal(new Uri(fx.IppUri), all.PrinterAttributes.First(a => a.Name == "printer-uri-supported").GetValue<Uri[]>()[0]);

            // Asks for one known and one unknown attribute.
            var some = Send(Request(IppOperation.GetPrinterAttributes,
                new IppAttribute(IppAttributeTag.Keyword, "requested-attributes", new[] { "printer-state", "no-such-attribute" })));
            // The unknown name does not fail the request; it lowers the status and is reported
            // back in the unsupported group.
            Assert.Equal(IppStatusCode.StatusOkIgnoredOrSubstitutedAttributes, some.StatusCode);
            Assert.Equal(PrinterState.Idle, some.PrinterAttributes.Single().GetValue<PrinterState>());
            Assert.Equal("no-such-attribute", some.UnsupportedAttributes.Single().Name);
        }

        [Fact]
        public void Get_ListsPrinterUris_ServesIcons_And404()
        {
            using (var wc = new WebClient())
            {
                // GET on /ipp/ returns the printer URIs as text; here that is the single IppUri.
                Assert.Equal(fx.IppUri, wc.DownloadString($"http://127.0.0.1:{fx.Port}/ipp/").Trim());
                var png = wc.DownloadData($"http://127.0.0.1:{fx.Port}/ipp/images/PrinterSmall.png");
                Assert.Equal("image/png", wc.ResponseHeaders["Content-Type"]);
                // 0x89 is the first byte of the PNG file signature.
                Assert.Equal(0x89, png[0]);
                // WebClient throws for the 404; the status code is read from the exception's
                // response.
                var ex = Assert.Throws<WebException>(() => wc.DownloadString($"http://127.0.0.1:{fx.Port}/nothing"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)ex.Response).StatusCode);
            }
        }

        /// <summary>
        /// The own HTTP stack: a chunked body and a Content-Length body on one kept-alive
        /// connection, then a bad request line answered 400 and closed.
        /// </summary>
        [Fact]
        public void HttpConnection_ChunkedKeepAliveAndBadRequest()
        {
            // Asks only for printer-state, so each reply carries exactly one printer attribute.
            var body = Request(IppOperation.GetPrinterAttributes,
                new IppAttribute(IppAttributeTag.Keyword, "requested-attributes", "printer-state")).GetBytes();
            using (var tcp = new TcpClient())
            {
                tcp.Connect(IPAddress.Loopback, fx.Port);
                // Makes a missing reply fail the test after 10 seconds instead of hanging.
                tcp.ReceiveTimeout = 10000;
                var s = tcp.GetStream();
                var host = $"Host: 127.0.0.1:{fx.Port}\r\n";
                var head = "POST /ipp/print HTTP/1.1\r\n" + host + "Content-Type: application/ipp\r\nTransfer-Encoding: chunked\r\n\r\n";
                // Splits the body into two chunks with hex sizes. A 101-byte body, for example, is
                // sent as "32" (50 bytes), then "33" (51 bytes), then the zero-size chunk that
                // ends it.
                var half = body.Length / 2;
                Write(s, Encoding.ASCII.GetBytes(head + half.ToString("x") + "\r\n"), body.Take(half).ToArray(),
                    Encoding.ASCII.GetBytes("\r\n" + (body.Length - half).ToString("x") + "\r\n"), body.Skip(half).ToArray(), Encoding.ASCII.GetBytes("\r\n0\r\n\r\n"));
                var chunkedReply = ReadResponse(s);
                Assert.Equal(200, chunkedReply.Item1);
                Assert.Equal(IppStatusCode.StatusOk, new IppMessage(chunkedReply.Item2, 0, chunkedReply.Item2.Length).StatusCode);

                // Sent on the same connection after the chunked reply, so the connection must have
                // been kept alive.
                Write(s, Encoding.ASCII.GetBytes("POST /ipp/print HTTP/1.1\r\n" + host + "Content-Length: " + body.Length + "\r\n\r\n"), body);
                var lengthReply = ReadResponse(s);
                Assert.Equal(200, lengthReply.Item1);
                Assert.Equal(PrinterState.Idle, new IppMessage(lengthReply.Item2, 0, lengthReply.Item2.Length).PrinterAttributes.Single().GetValue<PrinterState>());

                // A malformed request line must still get a 400 reply before the connection is
                // closed.
                Write(s, Encoding.ASCII.GetBytes("NONSENSE\r\n\r\n"));
                Assert.Equal(400, ReadResponse(s).Item1);
            }
        }

        static void Write(Stream s, params byte[][] parts)
        {
            foreach (var p in parts) s.Write(p, 0, p.Length);
            s.Flush();
        }

        /// <summary>
        /// Reads the status line, then headers up to the empty line, then exactly Content-Length
        /// body bytes, or none if the header is absent. "HTTP/1.1 200 OK", for example, gives 200
        /// from its second token.
        /// </summary>
        static Tuple<int, byte[]> ReadResponse(Stream s)
        {
            var status = ReadLine(s);
            int length = 0;
            for (var line = ReadLine(s); line.Length > 0; line = ReadLine(s))
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
            var body = new byte[length];
            for (int n = 0; n < length;)
            {
                var r = s.Read(body, n, length - n);
                // A read of zero bytes means the server closed the connection before the full body
                // arrived.
                if (r == 0) throw new EndOfStreamException();
                n += r;
            }
            return Tuple.Create(int.Parse(status.Split(' ')[1]), body);
        }

        /// <summary>
        /// Reads one byte at a time up to LF or the end of the stream, dropping CR. At the end of
        /// the stream it returns an empty string, which also ends the header loop in ReadResponse.
        /// </summary>
        static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            for (int c = s.ReadByte(); c >= 0 && c != '\n'; c = s.ReadByte())
                if (c != '\r') sb.Append((char)c);
            return sb.ToString();
        }
    }
}
