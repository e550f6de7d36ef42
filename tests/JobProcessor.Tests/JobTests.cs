/*
 * End-to-end tests of job posting through the agent. The beacon server's PostJob parses the
 * PrintJob.xml and LogicalPrinter.xml test data, applies the information-protection settings and
 * posts the job to TestAgent. While the server is stopped the job is written to the offline
 * folder, and PostOfflineJobs sends it later. Further tests show that non-job XML is rejected with
 * a COMException, and that a job file dropped in the JobUpload folder is posted by Pump, which
 * talks to a local HttpListener playing the secure print service.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Interop;
using ElteLix.PrintAgent.Registration;
using Xunit;

namespace JobProcessor.Tests
{
    public class JobTests : AgentTest
    {
        /// <summary>
        /// This callback arms the next BeginGetContext before replying, so later requests are
        /// answered too, and each reply body is JSON "null". Once the listener is closed
        /// EndGetContext throws, and the empty catch ends the loop.
        /// </summary>
        private static void Answer(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            try
            {
                var context = listener.EndGetContext(result);
                listener.BeginGetContext(Answer, listener);
                var body = System.Text.Encoding.UTF8.GetBytes("null");
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        private static string Data(string name) => File.ReadAllText(Path.Combine(TestAgent.TestDataDirectory, name));

        private static void Registered()
        {
            Assert.NotNull(AgentRegistration.GetDefaultAgentRegistration() ?? AgentRegistration.GetDefaultAgentRegistration());
        }

        [Fact]
        public void TrackerJobIsParsedTrimmedAndPostedAndKeptOfflineWhileTheServerIsDown()
        {
            Registered();
            TestAgent.PutSettings(s =>
            {
                s.SNMP.Enabled = false;
                // With User.Name hashed, the posted job carries "Hash-SHA1:" and no quoted
                // "alice".
                s.InformationProtection = new InformationProtection { Fields = new[] { new ProtectionField { Field = "User.Name", Type = ProtectionType.Hashed } } };
            });
            var beaconServer = new PrintAgentInterop().BeaconServer;
            var before = TestAgent.Customer.Jobs.Count;

            beaconServer.PostJob(Data("PrintJob.xml"), Data("LogicalPrinter.xml"));

            // The newest job is checked, and the count must have grown by exactly one.
            var posted = TestAgent.Customer.Jobs.Last();
            Assert.Equal(before + 1, TestAgent.Customer.Jobs.Count);
            Assert.Contains("Quarterly report.docx", posted);
            Assert.Contains("Floor2-Laser", posted);
            Assert.Contains("Hash-SHA1:", posted);
            Assert.DoesNotContain("\"alice\"", posted);

            TestAgent.Server.Stop();
            try
            {
                // Replacing the id makes this second job distinguishable; with the server down it
                // has to land in OfflineJobsPath.
                beaconServer.PostJob(Data("PrintJob.xml").Replace("6f2b3c1e", "7f2b3c1e"), Data("LogicalPrinter.xml"));
                Assert.NotEmpty(Directory.GetFiles(LocalConfig.Current.OfflineJobsPath));
            }
            finally
            {
                TestAgent.Server.Start();
            }
            // After the restart the offline job is posted and the folder is emptied.
            Assert.True(JobPosting.PostOfflineJobs());
            Assert.Contains(TestAgent.Customer.Jobs, j => j.Contains("7f2b3c1e"));
            Assert.Empty(Directory.GetFiles(LocalConfig.Current.OfflineJobsPath));
        }

        [Fact]
        public void RejectsAJobThatIsNoPrintJobXml()
        {
            Registered();
            var error = Assert.Throws<System.Runtime.InteropServices.COMException>(() => new PrintAgentInterop().BeaconServer.PostJob("<PrintJob/>", ""));
            // unchecked is needed because 0xA0010000 is larger than int.MaxValue.
            Assert.Equal(unchecked((int)0xA0010000), error.ErrorCode);
        }

        [Fact]
        public void PostsAJobDroppedInTheUploadFolder()
        {
            Registered();
            TestAgent.PutSettings(s => s.SNMP.Enabled = false);
            // A distinct id lets the upload's posted job be found on its own among the customer's
            // jobs.
            var job = JobParser.CreateJob(Data("PrintJob.xml").Replace("6f2b3c1e", "8f2b3c1e"), Data("LogicalPrinter.xml"));
            var upload = new JobUploadProcessing.JobUpload
            {
                PrinterAddress = "127.0.0.1",
                TransactionType = TransactionType.SecureReleased,
                ReleaseTime = DateTime.UtcNow,
                JobMetaData = Utilities.JsonSerialize(job)
            };
            var folder = Path.Combine(LocalConfig.Current.ApplicationDataPath, "SpoolerService", "JobUpload");
            Directory.CreateDirectory(folder);
            Utilities.JsonWriteToFile(Path.Combine(folder, "1.job"), upload);

            // The local secure print service the spooler runs (here: no per-user or region rules).
            var port = TestAgent.FreeTcpPort();
            var config = Path.Combine(LocalConfig.Current.ApplicationDataPath, "SpoolerService", "SpoolerService.config");
            File.WriteAllText(config, "{\"LocalServicePort\":" + port + "}");
            var securePrintService = new HttpListener();
            securePrintService.Prefixes.Add("http://127.0.0.1:" + port + "/SecurePrintService/");
            securePrintService.Start();
            securePrintService.BeginGetContext(Answer, securePrintService);
            try
            {
                // Pump processes the upload folder while the listener is running; the listener and
                // the config are removed afterwards, even on failure.
                JobUploadProcessing.Pump();
            }
            finally
            {
                securePrintService.Close();
                File.Delete(config);
            }

            // Single requires exactly one posted job with this id; it has to carry the printer
            // address, and the upload file has to be gone.
            var posted = TestAgent.Customer.Jobs.Single(j => j.Contains("8f2b3c1e"));
            Assert.Contains("127.0.0.1", posted);
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
