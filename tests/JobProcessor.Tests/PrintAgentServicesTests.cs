/*
 * Exercises the agent's local services end to end: the HTTP policy host on port 9191, the
 * notification store, the named pipe that grants session tickets, the HR file upload task, the
 * settings invalidation event, the home device history file, and directory exports against the
 * slapd fixture. The tests share process-wide singletons such as
 * PolicyServiceHostFactory.Instance, PolicyNotifications.Instance and SettingsManager.Instance.
 * For that reason, the tests that start the policy host, the pipe channel or the invalidation
 * observer stop it in a finally block, freeing the port, pipe or event for the next test. Both HR
 * upload tests use one upload folder and the server's import queue, and each drains that queue
 * before dropping its own file. The directory tests build their settings from one XML constant,
 * patched by string replacement.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.DirectoryService;
using ElteLix.PrintAgent.HomeDeviceDetection;
using ElteLix.PrintAgent.PolicyService;
using ElteLix.PrintAgent.Tests;
using SppSessionPrincipal = ElteLix.SecurePullPrint.Service.SppSessionPrincipal;
using NamedPipeChannel = ElteLix.SecurePullPrint.Service.NamedPipeChannel;
using Xunit;
using PolicyNotifications = ElteLix.PrintAgent.PolicyNotificationService.PolicyNotificationService;

namespace JobProcessor.Tests
{
    /// <summary>
    /// The policy service, policy notification, the session-ticket pipe, the HR file and AD settings uploads,
    /// the settings-invalidation event, the home device history and the Active Directory export against slapd
    /// on 127.0.0.1.
    /// </summary>
    public class PrintAgentServicesTests : AgentTest, IClassFixture<SlapdFixture>
    {
        /// <summary>
        /// Maps two output fields, Email from the LDAP "mail" attribute and FullName from "cn",
        /// with no search paths. Later tests patch this text with string Replace on
        /// "&lt;SearchPaths /&gt;" and on the mail Mapping element, so those substrings must stay
        /// exactly as written here.
        /// </summary>
        private const string AdSettingsXml =
@"<ActiveDirectorySettings Version=""1.0"" xmlns=""http://www.vendor.example/Beacon"">
  <LdapConfiguration><SearchPaths /></LdapConfiguration>
  <Fields><Field Name=""Email""><Mapping Property=""mail"" /></Field><Field Name=""FullName""><Mapping Property=""cn"" /></Field></Fields>
</ActiveDirectorySettings>";

        /// <summary>
        /// The LDAP server from the class fixture; it is shared by every test in the class and
        /// supplies the path the export tests bind to.
        /// </summary>
        private readonly SlapdFixture slapd;

        public PrintAgentServicesTests(SlapdFixture slapd)
        {
            // The second GetDefaultAgentRegistration call runs only if the first returns null, and
            // the assertion needs one of the two calls to yield a registration. That registration
            // gives the services the server URL before any test runs.
            this.slapd = slapd;
            // registered from InstallConfig.ini (gives the server URL), as the start chain does
            Assert.NotNull(ElteLix.PrintAgent.Registration.AgentRegistration.GetDefaultAgentRegistration()
                ?? ElteLix.PrintAgent.Registration.AgentRegistration.GetDefaultAgentRegistration());
        }

        /// <summary>
        /// Returns the response even for error statuses: a WebException that carries a response is
        /// unwrapped, so tests can assert 401 or 500 codes directly. A failure with no response,
        /// such as a refused connection, still throws.
        /// </summary>
        private static HttpWebResponse Get(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Ten seconds, so a host that never answers fails the test rather than hanging it.
            request.Timeout = 10000;
            try { return (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { return (HttpWebResponse)e.Response; }
        }

        [Fact]
        public void PolicyServiceOn9191AsksForBasicAuthBeforeServingNotifications()
        {
            // The host is a singleton. Stopping it in the finally block frees port 9191 for later
            // tests that initialize it again.
            PolicyServiceHostFactory.InitializeInstance(null);
            PolicyServiceHostFactory.Instance.Start();
            try
            {
                using (var response = Get("http://127.0.0.1:9191/PrintAgent/PolicyNotifications?jobId=1&userName=bob&domain=corp"))
                {
                    // Asks whether the AccountManagement assembly can be loaded at all. That
                    // decides whether the host can check the domain and so which status to expect.
                    if (Type.GetType("System.DirectoryServices.AccountManagement.PrincipalContext, System.DirectoryServices.AccountManagement, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089") != null)
                    {
                        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                        // The challenge must name the realm exactly, including the quotes, for the
                        // header comparison to pass.
                        Assert.Equal("Basic realm=\"localhost\"", response.Headers["WWW-Authenticate"]);
                    }
                    else
                    {
                        // Mono has no AccountManagement: the domain check cannot run, the request is refused.
                        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                    }
                }
                // The help page needs no authentication. It must list both the POST notification
                // route and the GET authentication route.
                using (var response = Get("http://127.0.0.1:9191/PrintAgent/Help"))
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string help = reader.ReadToEnd();
                    Assert.Contains("POST PolicyNotifications", help);
                    Assert.Contains("GET Authentication", help);
                }
            }
            finally
            {
                PolicyServiceHostFactory.Instance.Stop();
            }
        }

        [Fact]
        public void PolicyNotificationWithoutAUserSessionCancelsTheJobAndLeavesNothingStored()
        {
            // A one-second HTTP timeout in the plugin properties, so the notification attempt
            // gives up quickly.
            const string xml = "<body><plugin_property_group_list><httpTimeout>1</httpTimeout></plugin_property_group_list></body>";
            var store = PolicyNotifications.Instance;

            // No user session to show the UI in (wtsapi32 is Windows-only): the job is cancelled.
            var error = Assert.ThrowsAny<Exception>(() => store.SendPolicyNotification("Bob", "CORP", "job-1", xml, out _));
            Assert.Contains("job will be cancelled", error.Message);
            // The user and domain are passed in lower case while the notification was sent as
            // "Bob"/"CORP". A null here shows that the cancelled job left no entry under that job
            // id.
            Assert.Null(store.GetNotificationDetails("job-1", "bob", "corp"));

            // An authentication that the local database handles carries on without the UI's answer.
            store.SendAuthenticationNotification("Bob", "CORP", "job-2", "<body><useLocalDB>true</useLocalDB></body>", out var id, out var password);
            // With useLocalDB true, the call returns without waiting for the UI, and both out
            // values stay null.
            Assert.Null(id);
            Assert.Null(password);
            // The same call with a body lacking useLocalDB has no session to ask, so it must
            // throw.
            Assert.ThrowsAny<Exception>(() => store.SendAuthenticationNotification("Bob", "CORP", "job-3", "<body />", out _, out _));
        }

        [Fact]
        public void SessionTicketPipeAnswersATicketWithACachedSessionPrincipal()
        {
            PolicyServiceHostFactory.InitializeInstance(null);   // names the pipe PolicySppSessionTicketGrantingPipe
            var channel = new NamedPipeChannel();
            channel.Start();
            // HandleSessionTicketRequest writes its answer to standard output. The test captures
            // it in a StringWriter and puts the original writer back in the finally block, before
            // any assertion runs.
            var console = Console.Out;
            var output = new StringWriter();
            int result;
            try
            {
                Console.SetOut(output);
                // The arguments are the switch and the ticket request id. A zero return means the
                // pipe answered.
                result = NamedPipeChannel.HandleSessionTicketRequest(new[] { "/ticket", "t-42" });
            }
            finally
            {
                Console.SetOut(console);
                channel.Stop();
            }

            Assert.Equal(0, result);
            string answer = output.ToString().Trim();
            // The answer echoes the request id "t-42" before the session scheme and realm. This
            // shows that the answer is tied to the request that was sent.
            Assert.StartsWith("t-42==Jalvitor X-Spp-Session realm=", answer);
            // Takes the text after the 8 characters of ticket=" and drops the closing quote. For
            // example, …ticket="abc" gives abc.
            string ticket = answer.Substring(answer.IndexOf("ticket=\"") + 8).TrimEnd('"');
            var principal = SppSessionPrincipal.GetPrincipal(ticket);
            Assert.NotNull(principal);
            // The cached principal is issued for the local machine, so its domain is the machine
            // name.
            Assert.Equal(Environment.MachineName, principal.Domain);
        }

        [Fact]
        public void SessionTicketPipeStaysClosedAfterStopAndAnswersAgainAfterStart()
        {
            PolicyServiceHostFactory.InitializeInstance(null);
            var channel = new NamedPipeChannel();
            channel.Start();
            channel.Stop();
            try
            {
                // Without this wait, a pipe rebuilt by a listener that had not yet seen the stop
                // could accept the connection and mask a reopened channel.
                Thread.Sleep(6000);   // longer than the listener's 5 s wait before it builds a new pipe
                // No server instance exists after Stop, so the client's one-second connect must
                // time out.
                using (var client = new System.IO.Pipes.NamedPipeClientStream(".", NamedPipeChannel.PipeName, System.IO.Pipes.PipeDirection.InOut))
                    Assert.Throws<TimeoutException>(() => client.Connect(1000));

                channel.Start();
                // A second Start on the same channel object must serve requests again.
                Assert.Equal(0, NamedPipeChannel.HandleSessionTicketRequest(new[] { "/ticket", "t-43" }));
            }
            finally
            {
                channel.Stop();
            }
        }

        [Fact]
        public void HrFilesDroppedForUploadAndAdSettingsReachTheServer()
        {
            string upload = Path.Combine(LocalConfig.Current.AutomaticHrFileUploadPath, "upload");
            Directory.CreateDirectory(upload);
            // Empties the server's import queue so the count below sees only this test's file.
            while (TestAgent.Customer.UserImports.TryDequeue(out _)) { }
            File.WriteAllText(Path.Combine(upload, "HrExport_1.csv"), "EmployeeId,Email\r\n7,ann@corp.example\r\n");

            // Runs the upload pump directly instead of waiting for the schedule.
            new AutomaticFileUploadTask().Run();   // the scheduled task's pump (or its timer, if it runs first)

            // WaitFor polls until the condition holds or gives up, and the assertion fails if it
            // gives up.
            Assert.True(TestAgent.WaitFor(() => TestAgent.Customer.UserImports.Count == 1));
            var import = Assert.Single(TestAgent.Customer.UserImports);
            // The uploaded name keeps the file's base name followed by an opening bracket and a
            // stamp.
            Assert.StartsWith("HrExport_1[", import.Key);
            Assert.Contains("ann@corp.example", Encoding.UTF8.GetString(import.Value));
            // After a successful upload, the file is moved out of "upload" into the sibling
            // "uploaded" folder.
            Assert.Empty(Directory.GetFiles(upload));
            Assert.Single(Directory.GetFiles(Path.Combine(LocalConfig.Current.AutomaticHrFileUploadPath, "uploaded")));

            // A separate path: the AD settings XML is posted with admin credentials, and the
            // server's stored JSON must carry the mapped FullName field.
            Assert.Equal(PostStatus.Succeeded, AdSettingsUploader.UploadSettings("admin", "pw", AdSettingsXml));
            Assert.Contains("FullName", TestAgent.Customer.ActiveDirectorySettingsJson);
        }

        [Fact]
        public void HrFileMovedToUploadedIsStampedYearMonthDay()
        {
            string upload = Path.Combine(LocalConfig.Current.AutomaticHrFileUploadPath, "upload");
            Directory.CreateDirectory(upload);
            while (TestAgent.Customer.UserImports.TryDequeue(out _)) { }
            File.WriteAllText(Path.Combine(upload, "HrExport_2.csv"), "EmployeeId,Email\r\n8,bob@corp.example\r\n");

            new AutomaticFileUploadTask().Run();

            Assert.True(TestAgent.WaitFor(() => TestAgent.Customer.UserImports.Count == 1));
            string name = Assert.Single(TestAgent.Customer.UserImports).Key;
            // Removes this test's moved file, so the shared "uploaded" folder is left as the other
            // HR test expects it: holding a single file.
            foreach (var f in Directory.GetFiles(Path.Combine(LocalConfig.Current.AutomaticHrFileUploadPath, "uploaded"), "HrExport_2*")) File.Delete(f);
            // The stamp begins with the local date as yyyy-MM-dd, followed by a hyphen.
            Assert.StartsWith("HrExport_2[" + DateTime.Now.ToString("yyyy-MM-dd") + "-", name);
        }

        [Fact]
        public void InvalidationEventAndHrSettingsFromTheServerAreTakenUp()
        {
            // Clears the AD settings first, so HR integration can only become enabled through the
            // event-driven refresh below.
            TestAgent.PutSettings(s => s.ActiveDirectorySettings = null);
            SettingsEventObserver.StartWaitingForInvalidateEvent();
            try
            {
                // Settings changed on the server; the agent learns of it only through the named event.
                TestAgent.PutSettingsOnServerOnly(s =>
                {
                    s.ActiveDirectorySettings = AdSettingsXml;
                    s.ActiveDirectoryScheduling = new ElteLix.PrintAgent.Contracts.AgentSettings.ActiveDirectoryScheduling
                    {
                        Enabled = true, Frequency = ElteLix.PrintAgent.Contracts.AgentSettings.ScheduleFrequency.Daily
                    };
                });
                // Waits just over a second between the server-side change and the signal.
                Thread.Sleep(1100);
                // Opens the named event created by the observer. OpenExisting throws if
                // StartWaitingForInvalidateEvent has not created it.
                using (var signal = EventWaitHandle.OpenExisting(Constants.InvalidateSettingsEventName))
                    signal.Set();
                // Enabled AD scheduling on the server shows up here only after the agent has
                // refetched its settings.
                Assert.True(TestAgent.WaitFor(() => SettingsManager.Instance.IsHRIntegrationEnabled()));
            }
            finally
            {
                SettingsEventObserver.StopWaitingForInvalidateEvent();
            }

            // The HR export schedule is a Windows scheduled task; its failure here leaves the settings read.
            ActiveDirectorySettingsManager.Start();
            // The expected list puts EmployeeId ahead of the two fields mapped in the settings
            // XML.
            Assert.Equal(new[] { "EmployeeId", "Email", "FullName" }, ActiveDirectorySettingsManager.Settings.OutputFields);
        }

        [Fact]
        public void HomeDeviceDetectionRecordsTheJobsNetworkAndPrinterRouteInTheHistoryFile()
        {
            // The machine's one history file (also written by the jobs other tests post): the test
            // starts without it and puts back what was there.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintAgent", "DevicePrintHistory.xml");
            // Saves the existing history bytes so the finally block can restore them. When there
            // is no file, kept stays null and the finally block deletes whatever the test wrote.
            byte[] kept = File.Exists(file) ? File.ReadAllBytes(file) : null;
            if (kept != null) File.Delete(file);
            try
            {
                var printer = Guid.NewGuid();
                var detection = new HomeDeviceDetection();

                // A fresh printer GUID makes the route found below belong to this call only.
                detection.ProcessJob(new ElteLix.PrintAgent.Contracts.Job(), "CORP", printer);

                var history = new DevicePrintHistoryLoader().LoadDevicePrintHistoryFromFileNoThrow();
                var route = Assert.Single(history.LogicalPrinterJobs, l => l.LogicalPrinterGuid == printer);
                // NetworkIndex points into the NetworkConfigurations list, and the entry it finds
                // must carry the same hash as the route.
                var network = history.NetworkConfigurations[route.NetworkIndex];
                Assert.Equal(route.NetworkHash, network.NetworkHash);
                Assert.Equal("CORP", network.DomainName);
                // The route's two eligibility values must differ.
                Assert.NotEqual(route.BecameEligibleAfterHours, route.BecameEligibleDuringOfficeHours);
            }
            finally
            {
                if (kept != null) File.WriteAllBytes(file, kept); else File.Delete(file);
            }
        }

        [Fact]
        public void ExportsDirectoryUsersThroughTheConfiguredFieldMappings()
        {
            var settings = ActiveDirectorySettings.LoadSettings(AdSettingsXml);
            using (var root = new DirectoryEntry(slapd.LdapPath()))
            using (var searcher = new DirectorySearcher(root))
            {
                // The {0} placeholder is filled with the escaped value "ann". Each result's
                // properties pass through the field extractor, giving one row keyed by the
                // configured field names.
                var rows = searcher.FindAll("(&(objectClass=inetOrgPerson)(uid={0}))", new object[] { "ann" }, settings.PropertyList, 10)
                    .Select(r => settings.FieldExtractor.AssembleOutput(r.Properties)).ToList();

                var row = Assert.Single(rows);
                // Email comes from mail and FullName from cn, as AdSettingsXml maps them.
                Assert.Equal("ann.lee@corp.example", row["Email"]);
                Assert.Equal("Ann Lee", row["FullName"]);
            }
            using (var root = new DirectoryEntry(slapd.LdapPath()))
            using (var searcher = new DirectorySearcher(root))
            {
                // A value is escaped into the filter: "*" matches no uid literally.
                Assert.Empty(searcher.FindAll("(uid={0})", new object[] { "*" }, settings.PropertyList, 10));
            }
        }

        [Fact]
        public void ForestSearchGoesOnPastTheComputersOwnUnreachableDomain()
        {
            // Adds a forest include next to the empty search paths, and asks for the current
            // user's forest as well.
            var settings = ActiveDirectorySettings.LoadSettings(AdSettingsXml.Replace("<SearchPaths />",
                @"<SearchPaths /><SearchForests IncludeCurrentUsers=""true""><Include><Name>corp.invalid</Name></Include></SearchForests>"));
            // Includes at least one domain transform whose Change is false.
            Assert.Contains(settings.DomainTransforms, t => !t.Change);

            // A .invalid name is a reserved top-level domain that never resolves. The search must
            // return no forests rather than throw, even when the computer's own domain cannot be
            // reached either.
            Assert.Empty(new ForestSearcher(settings).FindForests());
        }

        [Fact]
        public void ExportTrimsAWholeMultiCharacterSuffix()
        {
            var settings = ActiveDirectorySettings.LoadSettings(AdSettingsXml.Replace(
                @"<Mapping Property=""mail"" />", @"<Mapping Property=""mail""><TrimCharacters><Trim End=""@corp.example"" /></TrimCharacters></Mapping>"));
            using (var root = new DirectoryEntry(slapd.LdapPath()))
            using (var searcher = new DirectorySearcher(root))
            {
                var row = Assert.Single(searcher.FindAll("(&(objectClass=inetOrgPerson)(uid={0}))", new object[] { "ann" }, settings.PropertyList, 10)
                    .Select(r => settings.FieldExtractor.AssembleOutput(r.Properties)));
                Assert.Equal("ann.lee", row["Email"]);
            }
        }
    }
}
