/*
 * Tests the Windows service host of SecurePullPrint on the current runtime, using Mono's
 * file-backed registry when the tests run on Mono. One test starts the built executable as a
 * console process and talks to it over HTTP and IPP. The other tests register Windows classes or a
 * fake session through ServiceLocator.Register and call them in process. Several tests write the
 * same HKLM key and re-register static services, which is why parallel test runs are switched off.
 * Print jobs are four bytes sent over IPP and checked as the text %PDF in the stored job.dat.
 */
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
using User = ElteLix.PrintAgent.Contracts.User;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Communication;
using LocalUserAssociation = ElteLix.PrintAgent.Contracts.LocalUserAssociation;
using Newtonsoft.Json.Linq;
using SecurePullPrint.Service.Windows;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinSpoolerService.Tests
{
    public class WindowsServiceTests
    {
        /// <summary>
        /// Runs once, before any test of this class; a new GUID gives each test run its own
        /// registry folder.
        /// </summary>
        static WindowsServiceTests()
        {
            // Mono keeps its registry in this folder; set before anything reads the registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "spp-win-registry-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// Stands for the user's session: "starting a program in session 1" runs it here, under
        /// mono when the tests run on Mono.
        /// </summary>
        private sealed class LocalSession : IUsers, global::SecurePullPrint.Service.IUsersElectronSupport
        {
            /// <summary>
            /// Kept so that the test can kill the client UI it started.
            /// </summary>
            public Process Started;
            /// <summary>
            /// When set, StartUserProgram starts nothing, which stands for a session whose client
            /// UI never comes up.
            /// </summary>
            public bool StartsNothing;
            public void CreateShortcuts(string setupGuideShortcutName, string jobManagementShortcutName) { }
            public string LocalUserDomain() => "mg:test";
            /// <summary>
            /// Every session lookup reports session 1, so the classes under test see one logged-in
            /// session.
            /// </summary>
            public int FindALoggedInUserSession() => 1;
            public string QueryUserSessionForLocale(int sessionId) => null;
            public int FindUserSession(string userName, string userDomain, bool? isLocal = null) => 1;
            public void StartElectronApp(int userSessionId, string appName, string args = "") { }

            public void StartUserProgram(int userSessionId, string exePath, string args = "")
            {
                if (this.StartsNothing) return;
                // On Mono, the executable is passed, quoted, to the mono launcher ahead of its own
                // arguments.
                var mono = Type.GetType("Mono.Runtime") != null;
                var psi = new ProcessStartInfo(mono ? "mono" : exePath, (mono ? "\"" + exePath + "\" " : "") + args) { UseShellExecute = false };
                // The German locale in the child's environment is what the locale test expects
                // back as de-DE on Mono.
                psi.EnvironmentVariables["LANG"] = "de_DE.UTF-8";
                psi.EnvironmentVariables["LC_ALL"] = "de_DE.UTF-8";
                this.Started = Process.Start(psi);
            }
        }

        [Fact]
        public void ConsoleStart_ServesTheHttpApiAndTheIppQueue_UntilEnter()
        {
            // "WinSpoolerService.exe /d": the data folder is the Print Agent's ApplicationDataPath.
            var folder = Path.Combine(Path.GetTempPath(), "spp-win-exe-" + Guid.NewGuid().ToString("N"));
            // ApplicationDataPath is written in the 32-bit view of HKLM under the Print Agent's
            // key, which the /d start uses as its data folder.
            using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            using (var key = baseKey.CreateSubKey(@"SOFTWARE\ElteLix\PrintAgent"))
            {
                key.SetValue("ApplicationDataPath", folder);
                // Flushed before the service process is started, so that the value is there for it
                // to read.
                key.Flush();
            }

            var exe = typeof(Program).Assembly.Location;
            var mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "/d")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            // The child must use this process's registry folder to find the value just written.
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            using (var process = Process.Start(psi))
            {
                try
                {
                    // The first line of output is the prompt, printed once the service is up;
                    // waiting up to 60 s for it serves as the start signal.
                    var prompt = process.StandardOutput.ReadLineAsync();
                    Assert.True(prompt.Wait(60000), "the service did not start");
                    Assert.Equal("Press [enter] key to exit...", prompt.Result);

                    // The port comes from the config file that the service wrote into its data
                    // folder.
                    var port = (int)JObject.Parse(File.ReadAllText(Path.Combine(folder, "SpoolerService", "SpoolerService.config")))["LocalServicePort"];
                    // RegisterUser answers with a JSON string, so the quotes are part of the
                    // expected body.
                    Assert.Equal("\"Device\"", new WebClient().UploadString($"http://127.0.0.1:{port}/SecurePrintService/RegisterUser/CORP/bob", ""));

                    var log = Path.Combine(folder, "SpoolerService", "Logs", "SecurePrintService.log");
                    // The queue's address is taken from the log line matched here; the group is
                    // everything up to the next whitespace.
                    var ippUrl = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(log), @"Secure queue printer at (\S+)").Groups[1].Value;
                    // The queue is reached at the same address with the ipp scheme, and the job
                    // body is the four bytes that read as %PDF.
                    new IppClient(new Uri(ippUrl.Replace("http://", "ipp://"))).ReleaseJob(new IppClientPrintJob
                    {
                        JobName = "from-exe", RequestingUserName = "bob", DocumentFormat = "application/pdf",
                        JobDataWriter = (stream, request) => stream.Write(new byte[] { 37, 80, 68, 70 }, 0, 4),
                    }, waitForCompletion: false);
                    var jobs = Path.Combine(folder, "SpoolerService", "Jobs");
                    // Because the job is sent without waiting for completion, this polls up to 100
                    // times, 100 ms apart, for a job.dat below Jobs.
                    for (var i = 0; i < 100 && !(Directory.Exists(jobs) && Directory.GetFiles(jobs, "job.dat", SearchOption.AllDirectories).Any()); i++) Thread.Sleep(100);
                    // Single also checks that exactly one job was stored.
                    Assert.Equal("%PDF", File.ReadAllText(Directory.GetFiles(jobs, "job.dat", SearchOption.AllDirectories).Single()));

                    // An empty line answers the prompt; the service must then exit within 30 s
                    // with code 0.
                    process.StandardInput.WriteLine();
                    Assert.True(process.WaitForExit(30000), "Enter did not stop the service");
                    Assert.Equal(0, process.ExitCode);
                }
                finally
                {
                    // Runs even when an assertion failed, so no service process outlives the test.
                    if (!process.HasExited) process.Kill();
                    try { Directory.Delete(folder, true); } catch { }
                }
            }
        }

        [Fact]
        public void SessionLocale_IsReadFromTheClientUiStartedInTheSession()
        {
            var session = new LocalSession();
            // Only the IUsers slot is filled, with the fake whose StartUserProgram runs the
            // program locally.
            ServiceLocator.Register(null, null, session, null, null, null);

            // Run on a task so that the test can bound the wait at 30 s instead of hanging.
            var query = Task.Run(() => new Users().QueryUserSessionForLocale(1));
            try
            {
                Assert.True(query.Wait(30000), "no answer from SpoolerService.ClientUi");
                // On Mono, the child's locale comes from the de_DE variables; elsewhere the
                // expected tag is this process's UI culture.
                Assert.Equal(Type.GetType("Mono.Runtime") != null ? "de-DE" : System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag, query.Result);
            }
            finally
            {
                // Kills the client UI if it is still running after it has answered.
                if (session.Started != null && !session.Started.HasExited) session.Started.Kill();
            }

            // A client UI that never opens the pipe gives no locale instead of holding the thread.
            ServiceLocator.Register(null, null, new LocalSession { StartsNothing = true }, null, null, null);
            // With no client UI started, the query must still return within 30 s, and its answer
            // must be null.
            var unanswered = Task.Run(() => new Users().QueryUserSessionForLocale(1));
            Assert.True(unanswered.Wait(30000), "the query still waits for the client UI's pipe");
            Assert.Null(unanswered.Result);
        }

        [Fact]
        public void AgentSettings_AreReadFromThePrintAgentKey()
        {
            using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            using (var key = baseKey.CreateSubKey(@"SOFTWARE\ElteLix\PrintAgent"))
            {
                // One list entry has no equals sign; the test still expects the LoginApi pair to
                // be read from the list.
                key.SetValue("PublicAPIs", new[] { "LoginApi=https://login.example/", "no-equals-sign" }, Microsoft.Win32.RegistryValueKind.MultiString);
                // A DWORD of 0 must read as false.
                key.SetValue("EnforceCertificateValidation", 0, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("SecurePrinterName", "Floor 2 Secure");
            }

            var registry = new Registry();
            // Settings reads through the registry registered here, so SecurePrinterName comes from
            // the value written above.
            ServiceLocator.Register(registry, null, null, null, null, null);
            Assert.Equal("https://login.example/", registry.PublicApis.Single(x => x.Key == "LoginApi").Value);
            Assert.False(registry.EnforceCertificateValidation);
            Assert.Equal("Floor 2 Secure", Settings.SecurePrinterName);
            // The locale set here must come back from the same instance.
            registry.SetCurrentUsersLocale("de-DE");
            Assert.Equal("de-DE", registry.GetCurrentUsersLocale());
        }

        [Fact]
        public void UserScopeStorage_RefusesAFullPath()
        {
            // UserScopeStorage is not public, so it is created by reflection with nonPublic set to
            // true.
            var files = (IUserScopeStorage)Activator.CreateInstance(typeof(Program).Assembly.GetType("SecurePullPrint.Service.Windows.UserScopeStorage"), true);
            // A rooted path, here one under the temp folder, must be refused with an
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => files.Read("alice", "CORP", Path.Combine(Path.GetTempPath(), "a.dat")));
        }

        [Fact]
        public void ServiceWithTheWindowsClasses_AnswersThePrintAgent_AndTakesJobsOnItsIppQueue()
        {
            var folder = Path.Combine(Path.GetTempPath(), "spp-win-" + Guid.NewGuid().ToString("N"));
            // Every folder that the service creates lands below this new temp folder.
            CoreConfiguration.InjectGarnoDorAppDataFolderLocator(() => folder);
            var registry = new Registry();
            var printers = new Printers();
            // The Windows implementations fill every slot but the last, and the renderer reads its
            // print templates from the data folder.
            ServiceLocator.Register(registry, new Services(), new Users(), printers, new Renderer(Path.Combine(folder, "SpoolerService", "PrintTemplates"), "Evritro"), null);

            var service = new SecurePrintService();
            var reported = new ManualResetEventSlim();
            // Kept in a variable so that finally can remove the same delegate; JobReported is
            // static, so a handler left attached would outlive the test.
            EventHandler onReported = (s, e) => reported.Set();
            JobReporter.JobReported += onReported;
            service.Start();
            try
            {
                // The Print Agent reads the port from SpoolerService.config.
                var port = (int)JObject.Parse(File.ReadAllText(Path.Combine(folder, "SpoolerService", "SpoolerService.config")))["LocalServicePort"];
                // LocalServiceBaseUri must carry the port from the config file.
                Assert.Equal($"http://127.0.0.1:{port}/SecurePrintService", service.LocalServiceBaseUri);
                // The Print Agent's own client finds the service through LocalConfig's ApplicationDataPath.
                var agent = new PrintAgentClient(folder);
                // Maps the local user alice on this machine to CORP\alice, after which UserFactory
                // gives that user the lower-case key corp\alice.
                agent.Call("AssociateUser", new LocalUserAssociation { UserName = "alice", DomainName = Environment.MachineName, ReportedUserName = "alice", ReportedDomainName = "CORP", IsLocalUser = false });
                Assert.Equal("corp\\alice", UserFactory.UserFrom("alice", Environment.MachineName, true).Key);
                var alice = new User { Name = "alice", Domain = "CORP" };
                // Each call goes through the Print Agent's own client, so the method names and
                // argument order must match its methods.
                Assert.Equal("Device", agent.Call("RegisterUser", alice));
                Assert.Null(agent.Call("GetOpenIdLoginEmail", alice));
                Assert.Null(agent.Call("GetUserDataProtectionSettings", alice));
                Assert.Empty(((GetDataPrivacyRegionsResponse)agent.Call("GetDataPrivacyRegions", false)).Regions);
                // The answer must repeat the user name from the request XML.
                Assert.Contains("<UserName>alice</UserName>", (string)agent.Call("GetUserPolicyInformation", "<Request><UserName>alice</UserName></Request>", 1));
                // This call is checked only for not throwing.
                agent.Call("PostJobMetaData", Guid.NewGuid(), "{}");

                // The Windows Printers class must report an IPP port and the queue URL that is
                // used below.
                Assert.Equal(PrinterPortType.Ipp, printers.PrinterPortType);
                new IppClient(new Uri(printers.IppUrl.Replace("http://", "ipp://"))).ReleaseJob(new IppClientPrintJob
                {
                    JobName = "hello",
                    RequestingUserName = "alice",
                    DocumentFormat = "application/pdf",
                    JobDataWriter = (stream, request) => stream.Write(new byte[] { 37, 80, 68, 70 }, 0, 4),
                }, waitForCompletion: false);
                // JobReported firing shows that the job was taken; the test waits up to 10 s for
                // it.
                Assert.True(reported.Wait(10000));
                // The jobs folder must hold exactly one job folder, and its job.dat must hold the
                // four bytes that were sent.
                Assert.Equal("%PDF", File.ReadAllText(Path.Combine(Directory.GetDirectories(SecurePrintService.JobsFolder).Single(), "job.dat")));
            }
            finally
            {
                JobReporter.JobReported -= onReported;
                // The service is stopped before its folder is deleted.
                service.Stop();
                try { Directory.Delete(folder, true); } catch { }
            }
        }
    }
}
