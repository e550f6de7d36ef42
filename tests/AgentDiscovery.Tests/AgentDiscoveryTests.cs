/*
 * Tests the agent's SNMP discovery against the snmpd fixture, along with its range, settings and
 * sorting helpers. The scan tests build DiscoverySettings and start a scanner from
 * SnmpAgentFactory. They collect its discovery, progress and state events under locks and wait on
 * a reset event for a final state, because the scanner reports from other threads. Other tests
 * cover three helpers: AddressRange parsing and address counting, reading settings from an
 * agent.tasks file found through the registry, and the column order of DeviceSorter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Tests;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.Tasks;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Models;
using Microsoft.Win32;
using Xunit;
using AgentConfig = ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration.AgentConfiguration;
using DiscoverySettings = ElteLix.ManagedPrintServices.Client.Agent.Discovery.Models.DiscoverySettings;

namespace AgentDiscovery.Tests
{
    [Collection("snmpd")]
    public class AgentDiscoveryTests
    {
        private readonly SnmpAgentFixture agent;

        public AgentDiscoveryTests(SnmpAgentFixture agent)
        {
            this.agent = agent;
            // The runner shadow-copies assemblies: the collector profiles are read from the output folder.
            ElteLix.AssetManagement.Configuration.AssetManagementConfiguration.ApplicationDataDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        [Fact]
        public void ScanOfTheRangesInATextFileFindsThePrinter()
        {
            // Ranges are read from a .txt file as the range window and InitialScanRange.txt are.
            string file = Path.GetTempFileName();
            // The blank line is filtered out before parsing, and the parenthesised address is an
            // exclusion, the same form CreateFrom gives with true below.
            File.WriteAllLines(file, new[] { "127.0.0.1-127.0.0.3", "", "(127.0.0.2)" });
            var settings = new DiscoverySettings();
            settings.RepopulateDiscoveryRange(File.ReadAllLines(file).Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => new AddressRange(line, false)));
            File.Delete(file);
            settings.RepopulateSnmpCommunities(new[] { SnmpAgentFixture.Community });
            settings.SnmpPort = agent.Port;
            // The window's default time-out: Mono's thread pool can hold a reply back for a while.
            settings.TimeoutInMilliseconds = 2000;
            settings.Retries = 1;
            settings.IncludeStatus = false;
            // Three addresses minus the one excluded give 2.
            Assert.Equal(2, settings.GetAddressCount());

            var devices = new List<Device>();
            var totals = new List<int>();
            var states = new List<OperationState>();
            using (var done = new ManualResetEventSlim())
            using (ISnmpAgent scanner = SnmpAgentFactory.CreateSnmpAgent())
            {
                // Each handler locks its list because events may arrive on other threads, as the
                // asynchronous delivery noted below shows.
                scanner.SnmpDeviceDiscovered += (sender, e) => { lock (devices) devices.Add(e.Device); };
                scanner.OperationProgress += (sender, e) => { lock (totals) totals.Add(e.Total); };
                scanner.OperationStateChanged += (sender, e) =>
                {
                    lock (states) states.Add(e.State);
                    // Any of the three final states releases the wait, so a fault or cancel ends
                    // the test without waiting out the full timeout.
                    if (e.State == OperationState.RanToCompletion || e.State == OperationState.Faulted || e.State == OperationState.Cancelled) done.Set();
                };

                scanner.StartSnmpScan(settings);
                // The states recorded so far go into the failure message to show where the scan
                // stopped.
                Assert.True(done.Wait(60000), "scan did not finish: " + string.Join(",", states));
                // The event bus delivers asynchronously: the last device may follow the completion.
                for (int wait = 0; wait < 100 && (devices.Count == 0 || totals.Count == 0); wait++) Thread.Sleep(100);
                // A finished scan starts again only after FinishSnmpScan.
                int stateCount = states.Count;
                scanner.StartSnmpScan(settings);
                Assert.Equal(stateCount, states.Count);
                // FinishSnmpScan returns the scanner to Ready, which is then the last state
                // recorded.
                scanner.FinishSnmpScan();
                Assert.Equal(OperationState.Ready, states.Last());
            }

            Assert.Contains(OperationState.RanToCompletion, states);
            // 127.0.0.1 and 127.0.0.3 are scanned: the excluded 127.0.0.2 is not.
            Assert.Equal(new[] { 2 }, totals.Distinct());
            var printer = Assert.Single(devices);
            Assert.Equal("127.0.0.1", printer.IPAddress);
            Assert.Equal("testprinter", printer.SystemName);
            Assert.Equal(SnmpAgentFixture.Community, printer.SnmpSettings.Community);
        }

        [Fact]
        public void ScanOfAnUnreadableRangeEndsWithAnError()
        {
            var settings = new DiscoverySettings();
            // An octet of 300 cannot be parsed, and the scan reports this through OperationError
            // with a FormatException and a Faulted state.
            settings.RepopulateDiscoveryRange(new[] { new AddressRange("10.0.0.300", false) });
            var states = new List<OperationState>();
            OperationErrorEventArgs error = null;
            using (var done = new ManualResetEventSlim())
            using (ISnmpAgent scanner = SnmpAgentFactory.CreateSnmpAgent())
            {
                scanner.OperationStateChanged += (sender, e) => { lock (states) states.Add(e.State); };
                // Only the error handler releases the wait, so error has been set by the time it
                // is checked below.
                scanner.OperationError += (sender, e) => { error = e; done.Set(); };

                scanner.StartSnmpScan(settings);
                Assert.True(done.Wait(30000), "scan did not end: " + string.Join(",", states));
            }

            Assert.IsType<FormatException>(error.Exception);
            Assert.Contains(OperationState.Faulted, states);
        }

        [Fact]
        public void RangesAreVerifiedAndCountedWithoutExclusionsAndOverlaps()
        {
            // A reversed range is accepted and stored with Start below End.
            var reversed = new AddressRange("10.0.0.9-10.0.0.1");
            Assert.True(reversed.Verified);
            Assert.True(reversed.Start < reversed.End);
            Assert.False(new AddressRange("0.0.0.0").Verified);
            Assert.True(new AddressRange("10.0.0.0/24").Verified);
            Assert.False(new AddressRange("printer.local").Verified);
            var excluded = AddressRange.CreateFrom("10.0.0.5", "10.0.0.6", true);
            Assert.Equal("(10.0.0.5-10.0.0.6)", excluded.Range);
            Assert.True(excluded.IntersectWith(reversed));
            // Mixing an IPv4 start with an IPv6 end throws InvalidCastException.
            Assert.Throws<InvalidCastException>(() => AddressRange.CreateFrom("10.0.0.1", "::1", false));

            var settings = new DiscoverySettings();
            settings.RepopulateDiscoveryRange(new[] { reversed, new AddressRange("10.0.0.5-10.0.0.20"), excluded });
            Assert.Equal(18, settings.GetAddressCount());
            settings.RepopulateSnmpCommunities(new[] { "a", "b" });
            // Swapping indexes 0 and 1 reverses the two communities.
            settings.SwapSnmpCommunities(0, 1);
            Assert.Equal(new[] { "b", "a" }, settings.SnmpCommunities);
        }

        [Fact]
        public void SettingsAreReadFromTheAgentsTaskFile()
        {
            string dataPath = Path.Combine(Path.GetTempPath(), "mpsui-discovery-tests-" + Guid.NewGuid().ToString("N"));
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = baseKey.CreateSubKey($@"SOFTWARE\{BrandingHelper.CompanyFolderName}\{BrandingHelper.ProductFolderName}"))
            {
                // The folder is recorded before ConfigurationPath is read, so the task file lands
                // under it and is removed when the folder is deleted at the end.
                key.SetValue("ApplicationDataPath", dataPath);
            }

            string configurationPath = AgentConfig.Instance.Product.ConfigurationPath;
            Directory.CreateDirectory(configurationPath);
            var configuration = new DiscoveryConfiguration { ScanRanges = new[] { "192.168.1.1-192.168.1.254" } };
            configuration.Settings.Snmp.DefaultCommunity = "private";
            configuration.Settings.Snmp.DefaultPort = 1161;
            configuration.Settings.Collection = new CollectionSettings { ConcurrencyLimit = 4, DisableHostnameLookup = true };
            // The tasks object is saved as agent.tasks in the configuration folder, where
            // GetServiceDiscoverySettings reads it.
            Utility.SaveToFile(new Tasks { Discovery = new BaseTask<DiscoveryConfiguration> { Configuration = configuration } }, Path.Combine(configurationPath, "agent.tasks"), false);

            var settings = DiscoverySettings.GetServiceDiscoverySettings();
            Assert.Equal("192.168.1.1-192.168.1.254", settings.DiscoveryRanges.Single().Range);
            // A task file with only the default community scans with it.
            Assert.Equal(new[] { "private" }, settings.SnmpCommunities);
            // The port and the concurrency limit carry over, and DisableHostnameLookup set to true
            // shows up as PerformHostnameLookup false.
            Assert.Equal(new object[] { 1161, 4, false }, new object[] { settings.SnmpPort, settings.ConcurrencyLimit, settings.PerformHostnameLookup });
            Directory.Delete(dataPath, true);
        }

        [Fact]
        public void ResultsSortByTheLastClickedColumnFirst()
        {
            var devices = new[]
            {
                new Device { Make = "HP", Model = "M401", IPAddress = "10.0.0.2" },
                new Device { Make = "Brother", Model = "HL", IPAddress = "10.0.0.3" },
                new Device { Make = "HP", Model = "M201", IPAddress = "10.0.0.1" },
            };
            var sorter = new DeviceSorter();
            sorter.AddSortColumn("IPAddress");
            sorter.AddSortColumn("Make");
            Assert.Equal(new[] { "10.0.0.3", "10.0.0.1", "10.0.0.2" }, devices.OrderBy(d => d, Comparer(sorter)).Select(d => d.IPAddress));

            // A second click on the first column flips it.
            sorter.AddSortColumn("Make");
            Assert.Equal(new[] { "10.0.0.1", "10.0.0.2", "10.0.0.3" }, devices.OrderBy(d => d, Comparer(sorter)).Select(d => d.IPAddress));
        }

        /// <summary>
        /// Wraps the sorter's Compare as an IComparer&lt;Device&gt; so OrderBy can use it.
        /// </summary>
        private static IComparer<Device> Comparer(DeviceSorter sorter) => Comparer<Device>.Create((x, y) => sorter.Compare(x, y));
    }
}
