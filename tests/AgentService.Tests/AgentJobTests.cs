using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using ElteLix.ManagedPrintServices.Server;
using Ionic.Zip;
using Xunit;
using Tasks = ElteLix.ManagedPrintServices.Client.Agent.Contracts.Tasks;

namespace ElteLix.ManagedPrintServices.Client.Agent.Tests
{
    /// <summary>
    /// Shares the one AgentFixture with every other class in the "agent" collection; xUnit creates
    /// it once and passes it to this constructor.
    /// </summary>
    [Collection("agent")]
    public class AgentJobTests
    {
        private readonly AgentFixture agent;

        public AgentJobTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        private MpsServerStub Server => this.agent.Server;

        /// <summary>
        /// Builds a new settings object on every read, so a test may change one without affecting
        /// others; SNMP goes to the fixture's snmpd port with a 1000 ms request timeout, and
        /// results are posted in batches of 50.
        /// </summary>
        private DiscoverySettings Snmp => new DiscoverySettings { Snmp = new DiscoverySnmpSettings { DefaultPort = this.agent.SnmpPort, RequestTimeout = 1000 }, ResultPosting = new ResultPostingSettings { BatchSize = 50 } };

        /// <summary>
        /// Interval schedule; for example Every(5) repeats the task every five minutes.
        /// </summary>
        private Tasks.Schedule Every(int minutes) => new Tasks.Schedule { Interval = new IntervalSchedule(TimeSpan.FromMinutes(minutes)) };

        [Fact]
        public void Start_RegistersWithTheServerAndSchedulesItsTasks()
        {
            Assert.Equal(new Uri(this.Server.ServerUrl + "Agents/"), this.agent.Service.ChannelManager.BaseUri);
            Assert.Equal(this.Server.CustomerName, this.agent.Service.AgentName);
            Assert.NotNull(this.agent.Service.Registration.CustomerKeys.PrivateKey);
            Assert.Contains(this.agent.Service.ExternalSchedule, task => task.Name == "ExternalConfigurationPolling");
            Assert.NotNull(TaskActionExecutionFactory.Handler("RemoteDeviceWalk"));
            // The start-up health report reached the server with the agent's credentials.
            Assert.Contains(this.Server.AgentReports.ToList(), report => report.Item1 == this.agent.Service.Registration.AgentGuid);
        }

        [Fact]
        public void ConfigurationPolling_DownloadsSnmpV3AndTasksAndKeepsTheCache()
        {
            MpsServerStub.Save(new Tasks.Tasks
            {
                ConfigurationPolling = new Tasks.BaseTask { Schedule = this.Every(5) },
                Discovery = new Tasks.BaseTask<DiscoveryConfiguration> { Schedule = this.Every(60), Configuration = new DiscoveryConfiguration { ScanRanges = new[] { "127.0.0.1" }, Settings = this.Snmp } },
                RemoteUninstall = new Tasks.BaseTask { Schedule = new Tasks.Schedule { Enabled = false } },
            }, this.Server.TasksFile);
            MpsServerStub.Save(new SnmpV3Configurations { Configurations = new[] { new SnmpV3Configuration { ConfigurationGuid = "v3-1", ConfigurationName = "lab", Username = "snmpuser", AuthenticationProtocol = "SHA", AuthenticationPassword = "authpass123", PrivacyProtocol = "AES", PrivacyPassword = "privpass123" } } }, this.Server.SnmpConfigurationsFile);

            // ConfigurationPolling takes no configuration or cancellation source, so both are
            // null.
            TaskActionExecutionFactory.Handler("ConfigurationPolling").Execute(null, null);

            // Exactly one SNMPv3 set is expected after the download, and its passwords read back
            // as the server sent them.
            var v3 = SnmpV3ConfigurationsManager.Instance.Current.Configurations.Single();
            Assert.Equal("authpass123", v3.AuthenticationPassword);
            Assert.Equal("privpass123", v3.PrivacyPassword);
            // The downloaded Discovery task shows up in the schedule as ExternalDiscovery.
            Assert.Contains(this.agent.Service.ExternalSchedule, task => task.Name == "ExternalDiscovery");
            // The polled tasks are also cached; exactly one *.tasks file must exist, and it holds
            // the offered scan range.
            string cache = Directory.GetFiles(this.agent.Service.CachedConfigurationFolder, "*.tasks").Single();
            Assert.Equal(new[] { "127.0.0.1" }, Utility.LoadFromFile<Tasks.Tasks>(cache, false).Discovery.Configuration.ScanRanges);
        }

        [Fact]
        public void ConfigurationPolling_SavesTheServersNewerCollectorRules()
        {
            Directory.CreateDirectory(this.Server.CollectorRulesFolder);
            using (var zip = new ZipFile())
            {
                // The empty directory argument places each file at the archive root.
                zip.AddFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles", "Discovery.xml"), "");
                zip.AddFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "Status.xml"), "");
                // The archive name 7.1 is the version the agent is expected to report after
                // polling.
                zip.Save(Path.Combine(this.Server.CollectorRulesFolder, "7.1.zip"));
            }

            TaskActionExecutionFactory.Handler("ConfigurationPolling").Execute(null, null);

            Assert.Equal(new Version(7, 1), this.agent.Service.AgentRulesVersion);
        }

        [Fact]
        public void HealthReport_ReportsTheAgentAndDownloadsTheOfferedUpdate()
        {
            this.agent.OfferUpdate();
            // Earlier tests and the start-up report already added entries, so only growth is
            // checked.
            int reports = this.Server.AgentReports.Count;

            TaskActionExecutionFactory.Handler("HealthReport").Execute(null, null);

            Assert.True(this.Server.AgentReports.Count > reports);
            // The package is downloaded, checked and unpacked; it holds no AgentUpdater.exe, so nothing is started.
            var product = AgentConfiguration.Instance.Product;
            // Download and unpacking finish after Execute returns, hence the polling wait; the
            // working folder then holds the package's text entry.
            Assert.True(AgentFixture.WaitFor(() => File.Exists(Path.Combine(product.UpdatesWorkingPath, "AgentUpdater.txt"))));
            // The kept package name carries the offered version: AgentUpdate-99.0.zip.
            Assert.True(File.Exists(Path.Combine(product.UpdatesPath, "AgentUpdate-99.0.zip")));
            Assert.Equal(new Version(99, 0), this.agent.Service.LatestAgentVersion);
        }

        [Fact]
        public void MfpSiteServiceInstaller_IsOfferedOnlyForTheAgentVersionsItAppliesTo()
        {
            // No MFP client is installed here, so the site service would be new to the machine.
            var elsewhere = new AgentDownload { Type = AgentDownloadType.MfpSiteServiceMsi, Version = new Version(3, 0), AppliesToVersion = "0.0.0.1" };
            var here = new AgentDownload { Type = AgentDownloadType.MfpSiteServiceMsi, Version = new Version(2, 0), AppliesToVersion = "*" };
            // The chooser is private and static, so reflection calls it with a null target and the
            // download array as its one argument.
            var installer = typeof(UpdatesProcessing).GetMethod("GetMfpSiteServiceInstaller", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { elsewhere, here } });
            Assert.Same(here, installer);
        }

        [Fact]
        public void HealthReport_IsHealthyUnlessTheAgentWasMarkedForAttentionWithinADay()
        {
            // The mark as the updater's failure path and AgentMonitor's force start write it.
            string mark = Path.Combine(AgentConfiguration.Instance.Product.DiagnosticsPath, "AgentServiceFC.log");
            // Removed first so the healthy case does not depend on earlier tests.
            File.Delete(mark);
            TaskActionExecutionFactory.Handler("HealthReport").Execute(null, null);
            Assert.Equal("Healthy", this.Server.AgentReports.Last().Item2.AgentState);

            // A mark stamped now, in RFC 1123 form with the invariant culture, falls within the
            // one-day window and turns the report to Error.
            File.WriteAllText(mark, DateTime.UtcNow.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            try
            {
                TaskActionExecutionFactory.Handler("HealthReport").Execute(null, null);
                Assert.Equal("Error", this.Server.AgentReports.Last().Item2.AgentState);
            }
            finally
            {
                // Deleted so later health reports from the shared agent read Healthy again.
                File.Delete(mark);
            }
        }

        [Fact]
        public void Discovery_CollectsFromSnmpdAndPostsTheDevice()
        {
            // Posted skips the batches counted here, which earlier tests produced.
            int batches = this.Server.PostedDevices.Count;

            // Discovery gets its configuration and a fresh cancellation source; results reach the
            // server asynchronously, so the test waits for them.
            TaskActionExecutionFactory.Handler("Discovery").Execute(new DiscoveryConfiguration { ScanRanges = new[] { "127.0.0.1" }, Settings = this.Snmp }, new CancellationTokenSource());

            Assert.True(AgentFixture.WaitFor(() => this.Posted("Discovery", batches).Any()));
            var device = this.Posted("Discovery", batches).First();
            Assert.Equal("127.0.0.1", device.IPAddress);
            Assert.Contains("LaserJet", device.Model);
        }

        [Fact]
        public void Status_PostsADeviceOnlyWhenItsStatusChanged()
        {
            var configuration = new StatusConfiguration { ScanRanges = new[] { "127.0.0.1" }, Settings = this.Snmp };
            // Snmp built a new settings object, so the Status profile name is set only on this
            // configuration, which both runs below reuse.
            configuration.Settings.ProfileName = "Status";
            int batches = this.Server.PostedDevices.Count;
            TaskActionExecutionFactory.Handler("Status").Execute(configuration, new CancellationTokenSource());
            Assert.True(AgentFixture.WaitFor(() => this.Posted("Status", batches).Any()));

            // Recounted so the second run's posts are judged on their own.
            batches = this.Server.PostedDevices.Count;
            TaskActionExecutionFactory.Handler("Status").Execute(configuration, new CancellationTokenSource());

            // The unchanged device is filtered out and counted instead of posted.
            Assert.True(AgentFixture.WaitFor(() => CollectedDeviceProcessor.GetCountOfDevicesFiltered("Status") == 1));
            // Checked only after the counter wait, so the second run has finished filtering before
            // the absence of a Status batch is asserted.
            Assert.Empty(this.Posted("Status", batches));
        }

        [Fact]
        public void OfflinePosting_ResendsTheDevicesKeptForResend()
        {
            int batches = this.Server.PostedDevices.Count;
            // Devices queued under the "Usage" source are kept in OfflineDataPath until an
            // OfflinePosting run sends them.
            this.agent.Service.OfflineDeviceProcessor.AddDevicesForResend(new List<Device> { new Device { Identifier = "offline-1", IPAddress = "127.0.0.9", Make = "HP", Model = "M401" } }, "Usage");

            TaskActionExecutionFactory.Handler("OfflinePosting").Execute(null, null);

            // The device is posted under its original source, and the offline folder is left
            // empty.
            Assert.Equal("offline-1", this.Posted("Usage", batches).Single().Identifier);
            Assert.Empty(Directory.GetFiles(AgentConfiguration.Instance.Product.OfflineDataPath));
        }

        [Fact]
        public void UpdateHistory_PurgeKeepsTheLatestEntriesSoAFailedVersionStaysBlocked()
        {
            string file = Path.Combine(Path.GetTempPath(), "history-" + Guid.NewGuid().ToString("N") + ".txt");
            // 132 successful entries for 1.0, with three failures of 2.0 at indices 20 to 22.
            var lines = Enumerable.Repeat("Success|Update|1.0|2000-01-01T00:00:00|", 132).ToArray();
            lines[20] = lines[21] = lines[22] = "Failure|MfpInstall|2.0|2000-01-01T00:00:00|";
            File.WriteAllLines(file, lines);
            try
            {
                var history = new UpdateHistory(file);
                // Three failures of 2.0 are enough to reach the retry limit here.
                Assert.True(history.ReachMaxRetryLimit(new Version(2, 0)));
                // Trimmed from 132 to 120 lines; dropping the 12 oldest keeps the failures (now at
                // indices 8 to 10), so the second check still sees the limit.
                Assert.Equal(120, File.ReadAllLines(file).Length);
                Assert.True(history.ReachMaxRetryLimit(new Version(2, 0)));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void RemoteDeviceWalkAndLogTransfer_UploadTheirFiles()
        {
            TaskActionExecutionFactory.Handler("RemoteDeviceWalk").Execute(new RemoteDeviceWalkConfiguration { NetworkAddresses = new[] { "127.0.0.1" }, Correlation = new[] { "walk-1" }, Snmp = new BaseSnmpSettings { DefaultPort = this.agent.SnmpPort }, Web = new BaseWebCrawlerSettings { Port = 9, Timeout = 1000 } }, new CancellationTokenSource());
            // RemoteLogTransfer needs no configuration, only a cancellation source.
            TaskActionExecutionFactory.Handler("RemoteLogTransfer").Execute(null, new CancellationTokenSource());

            var uploads = this.Server.UploadedFiles.ToList();
            // Exactly one walk archive, at DeviceWalk/walk-1/127.0.0.1.zip, and it must be a valid
            // zip.
            string walk = uploads.Single(file => file.Contains(Path.Combine("DeviceWalk", "walk-1", "127.0.0.1.zip")));
            Assert.True(ZipFile.IsZipFile(walk));
            // A log upload is recognized by its grandparent folder being named Log.
            Assert.Contains(uploads, file => Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(file))) == "Log");
        }

        [Fact]
        public void RemoteDiagnosticsControl_ChangesLoggingAndRejectsANegativeSize()
        {
            var control = TaskActionExecutionFactory.Handler("RemoteDiagnosticsControl");
            // A negative maximum log size is rejected with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => control.Execute(new RemoteDiagnosticsControlConfiguration { Logging = new RemoteLoggingConfiguration { MaxLogFileSizeInMb = -1 } }, null));

            // A valid change is applied to the live configuration and saved.
            control.Execute(new RemoteDiagnosticsControlConfiguration { DumpCollectedData = true, Logging = new RemoteLoggingConfiguration { IncludeVerbose = true } }, null);

            Assert.True(AgentConfiguration.Instance.AgentService.DumpCollectedData);
            Assert.True(AgentConfiguration.Instance.Logging.IncludeVerbose);
            // Reads the saved AgentConfiguration.xml, not just the in-memory instance.
            Assert.Contains("<DumpCollectedData>true</DumpCollectedData>", File.ReadAllText(Path.Combine(AgentConfiguration.Instance.Product.ApplicationDataPath, "AgentConfiguration.xml")));
        }

        private IEnumerable<Device> Posted(string source, int after)
        {
            // Takes a snapshot with ToList, drops the first `after` batches, keeps those whose
            // source (Item2) matches and flattens their devices (Item3).
            return this.Server.PostedDevices.ToList().Skip(after).Where(batch => batch.Item2 == source).SelectMany(batch => batch.Item3);
        }
    }
}
