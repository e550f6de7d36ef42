using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElteLix.IppCore.Client;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using Newtonsoft.Json.Linq;
using SecurePullPrint.Service.Windows;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinSpoolerService.Tests
{
    public class WindowsServiceTests
    {
        /// <summary>
        /// Stands for the user's session: "starting a program in session 1" runs it here, under
        /// mono when the tests run on Mono.
        /// </summary>
        private sealed class LocalSession : IUsers, global::SecurePullPrint.Service.IUsersElectronSupport
        {
            public Process Started;
            public void CreateShortcuts(string setupGuideShortcutName, string jobManagementShortcutName) { }
            public string LocalUserDomain() => "mg:test";
            public int FindALoggedInUserSession() => 1;
            public string QueryUserSessionForLocale(int sessionId) => null;
            public int FindUserSession(string userName, string userDomain, bool? isLocal = null) => 1;
            public void StartElectronApp(int userSessionId, string appName, string args = "") { }

            public void StartUserProgram(int userSessionId, string exePath, string args = "")
            {
                var mono = Type.GetType("Mono.Runtime") != null;
                var psi = new ProcessStartInfo(mono ? "mono" : exePath, (mono ? "\"" + exePath + "\" " : "") + args) { UseShellExecute = false };
                psi.EnvironmentVariables["LANG"] = "de_DE.UTF-8";
                psi.EnvironmentVariables["LC_ALL"] = "de_DE.UTF-8";
                this.Started = Process.Start(psi);
            }
        }

        [Fact]
        public void SessionLocale_IsReadFromTheClientUiStartedInTheSession()
        {
            var session = new LocalSession();
            ServiceLocator.Register(null, null, session, null, null, null);

            var query = Task.Run(() => new Users().QueryUserSessionForLocale(1));
            try
            {
                Assert.True(query.Wait(30000), "no answer from SpoolerService.ClientUi");
                Assert.Equal(Type.GetType("Mono.Runtime") != null ? "de-DE" : System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag, query.Result);
                Assert.True(session.Started.WaitForExit(10000));
            }
            finally
            {
                if (session.Started != null && !session.Started.HasExited) session.Started.Kill();
            }
        }

        [Fact]
        public void ServiceWithTheWindowsClasses_AnswersThePrintAgent_AndTakesJobsOnItsIppQueue()
        {
            var folder = Path.Combine(Path.GetTempPath(), "spp-win-" + Guid.NewGuid().ToString("N"));
            CoreConfiguration.InjectGarnoDorAppDataFolderLocator(() => folder);
            var registry = new Registry();
            var printers = new Printers();
            ServiceLocator.Register(registry, new Services(), new Users(), printers, new Renderer(Path.Combine(folder, "SpoolerService", "PrintTemplates"), "Evritro"), null);

            var service = new SecurePrintService();
            var reported = new ManualResetEventSlim();
            EventHandler onReported = (s, e) => reported.Set();
            JobReporter.JobReported += onReported;
            service.Start();
            try
            {
                // The Print Agent reads the port from SpoolerService.config.
                var port = (int)JObject.Parse(File.ReadAllText(Path.Combine(folder, "SpoolerService", "SpoolerService.config")))["LocalServicePort"];
                Assert.Equal($"http://127.0.0.1:{port}/SecurePrintService", service.LocalServiceBaseUri);
                using (var client = new WebClient { Encoding = Encoding.UTF8, Proxy = null })
                {
                    client.Headers.Add("Content-Type", "application/json");
                    Assert.Equal("\"Device\"", client.UploadString(service.LocalServiceBaseUri + "/RegisterUser/CORP/alice", "POST", ""));
                    Assert.Equal("null", client.DownloadString(service.LocalServiceBaseUri + "/Users/CORP/alice/OpenIdLoginEmail"));
                }

                Assert.Equal(PrinterPortType.Ipp, printers.PrinterPortType);
                new IppClient(new Uri(printers.IppUrl.Replace("http://", "ipp://"))).ReleaseJob(new IppClientPrintJob
                {
                    JobName = "hello",
                    RequestingUserName = "alice",
                    DocumentFormat = "application/pdf",
                    JobDataWriter = (stream, request) => stream.Write(new byte[] { 37, 80, 68, 70 }, 0, 4),
                }, waitForCompletion: false);
                Assert.True(reported.Wait(10000));
                Assert.Equal("%PDF", File.ReadAllText(Path.Combine(Directory.GetDirectories(SecurePrintService.JobsFolder).Single(), "job.dat")));
            }
            finally
            {
                JobReporter.JobReported -= onReported;
                service.Stop();
                try { Directory.Delete(folder, true); } catch { }
            }
        }
    }
}
