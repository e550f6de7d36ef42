/*
 * Exercises IppClient against the fixture's server, and the server against the external ipptool
 * command. Job builds a print job whose data writer emits "%PDF-1.4 " plus the job name. Each test
 * can then find its output in the dump folder, either by content or by the file name the server
 * derives from the user and the job name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ElteLix.IppCore.Client;
using Xunit;

namespace ElteLix.IppCore.Tests
{
    /// <summary>
    /// IppClient against the project's IppServer, and the server against CUPS's ipptool.
    /// </summary>
    public class IppClientTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture fx;
        public IppClientTests(ServerFixture fx) { this.fx = fx; }

        /// <summary>
        /// The default format is PDF. The released file then carries a .pdf extension, as the first
        /// test expects.
        /// </summary>
        static IppClientPrintJob Job(string name, string format = "application/pdf") => new IppClientPrintJob
        {
            JobName = name,
            RequestingUserName = "carol",
            DocumentFormat = format,
            JobDataWriter = (s, m) => { var b = Encoding.ASCII.GetBytes("%PDF-1.4 " + name); s.Write(b, 0, b.Length); }
        };

        [Fact]
        public void CheckPrinter_ThenReleaseJob_WaitsForCompletion()
        {
            var client = new IppClient(new Uri($"ipp://localhost:{fx.Port}/ipp/print/TestPrinter"));
            // Must run before the property checks that follow; they are filled from the printer's
            // answer.
            client.CheckPrinter();
            Assert.Equal(new Version(2, 0), client.ProtocolVersion);
            Assert.Contains("application/pdf", client.DocumentFormatSupported);
            // The printer's own non-secure URI replaces the given one; there is no TLS URI.
            Assert.Equal(new Uri($"ipp://localhost:{fx.Port}/ipp/print/TestPrinter"), client.PrinterUri);
            Assert.Null(client.SecuredPrinterUri);

            // Passing true with a 20 second timeout makes the call wait until the job completes,
            // so the dumped file can be read immediately afterwards.
            client.ReleaseJob(Job("released"), true, TimeSpan.FromSeconds(20));
            Assert.Equal("%PDF-1.4 released", File.ReadAllText(Path.Combine(fx.DumpFolder, "[carol] released.pdf")));
        }

        [Fact]
        public void ReleaseJob_RejectedByValidateJob_SendsNoData()
        {
            var client = new IppClient(new Uri(fx.IppUri));
            // An unsupported format fails Validate-Job, so no job data is sent and no file
            // appears.
            var ex = Assert.Throws<IppClientException>(() => client.ReleaseJob(Job("refused", "text/x-unknown"), false));
            Assert.Equal(IppClientErrorCode.ValidateJobFailed, ex.ErrorCode);
            Assert.False(File.Exists(Path.Combine(fx.DumpFolder, "[carol] refused")));

            // The fixture printer reports no secure URI, so requiring IPPS fails before any job is
            // sent.
            client.IppsOnly = true;
            var ippsEx = Assert.Throws<IppClientException>(() => client.ReleaseJob(Job("ipps"), false));
            Assert.Equal(IppClientErrorCode.ServerIppsNotSupported, ippsEx.ErrorCode);
        }

        /// <summary>
        /// CUPS's ipptool (package cups-ipp-utils) as an outside client: its stock
        /// Get-Printer-Attributes and Print-Job tests (chunked bodies) must pass against the server.
        /// </summary>
        [Fact]
        public void IppTool_GetPrinterAttributesAndPrintJob_Pass()
        {
            var doc = Path.GetTempFileName();
            File.WriteAllText(doc, "%PDF-1.4 from ipptool");
            // -d sets the filename and filetype variables used by ipptool's stock print-job.test.
            // -T gives each request 20 seconds, and -t prints a test report.
            var psi = new ProcessStartInfo("ipptool",
                $"-T 20 -t -d filename={doc} -d filetype=application/pdf {fx.IppUri} get-printer-attributes.test print-job.test")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(60000), "ipptool did not finish");
                // The combined ipptool output becomes the failure message.
                Assert.True(p.ExitCode == 0, output);
            }
            File.Delete(doc);
            // The dump file's name is not checked; any file with the submitted content passes.
            Assert.Contains(Directory.GetFiles(fx.DumpFolder), f => File.ReadAllText(f) == "%PDF-1.4 from ipptool");
        }
    }
}
