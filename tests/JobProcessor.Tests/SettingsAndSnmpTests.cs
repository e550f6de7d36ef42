/*
 * Tests the settings and SNMP paths of the agent. Settings fetched from the server are cached and
 * merged with local override files, and SettingsChanged is raised. SNMPv3 passwords pass through
 * the server encrypted with the RSA public key and come back decrypted. Device monitoring polls a
 * real snmpd started on a per-process port, or is driven directly through ProcessJobState. Tests
 * that start snmpd or write registry settings kill the process and delete the key in a finally
 * block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ElteLix.AssetManagement.Collectors;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.DeviceMonitoring;
using ElteLix.PrintAgent.Interop;
using ElteLix.PrintAgent.Registration;
using Xunit;

namespace JobProcessor.Tests
{
    public class SettingsAndSnmpTests : AgentTest
    {
        [Fact]
        public void FetchesCachesAndOverridesSettingsAndRaisesSettingsChanged()
        {
            Assert.NotNull(AgentRegistration.GetDefaultAgentRegistration() ?? AgentRegistration.GetDefaultAgentRegistration());
            int changed = 0;
            // Counts SettingsChanged events; any positive count shows the fetch raised the event.
            EventHandler handler = (s, e) => changed++;
            var normalizer = Path.Combine(LocalConfig.Current.SettingsCachePath, "NormalizerSettings.xml");
            SettingsManager.Instance.SettingsChanged += handler;
            try
            {
                Directory.CreateDirectory(LocalConfig.Current.SettingsCachePath);
                // A local NormalizerSettings.xml in the cache folder must win over the server, and
                // is read back word for word below.
                File.WriteAllText(normalizer, "<Rules><Rule /></Rules>");
                var settings = TestAgent.PutSettings(s => s.SNMP.Port = 1234);

                Assert.Equal(1234, settings.SNMP.Port);
                Assert.True(changed > 0);
                // Returns the local override text exactly as written.
                Assert.Equal("<Rules><Rule /></Rules>", SettingsManager.Instance.GetSettings(SettingsManager.SettingType.NormalizerSettings));
                Assert.Contains("AppTracking", SettingsManager.Instance.GetSettings(SettingsManager.SettingType.PrintTrackerSettings));
                var cache = File.ReadAllBytes(Path.Combine(LocalConfig.Current.SettingsCachePath, "Settings.cache"));
                // The cache file on disk must not carry the SNMP community strings in readable
                // form.
                Assert.DoesNotContain("Communities", Encoding.UTF8.GetString(cache));
            }
            finally
            {
                // The handler is detached and the override file deleted, so later tests see the
                // server's settings.
                SettingsManager.Instance.SettingsChanged -= handler;
                File.Delete(normalizer);
            }
        }

        [Fact]
        public void DecryptsSnmpV3ConfigurationsWithTheSecurePullPrintKey()
        {
            Assert.NotNull(AgentRegistration.GetDefaultAgentRegistration() ?? AgentRegistration.GetDefaultAgentRegistration());
            string Encrypt(string text)
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(TestAgent.PublicRsaKey);
                    // The value sent is two zero bytes followed by the RSA ciphertext, Base64
                    // encoded. Passing false selects PKCS#1 v1.5 padding rather than OAEP.
                    return Convert.ToBase64String(new byte[2].Concat(rsa.Encrypt(Encoding.UTF8.GetBytes(text), false)).ToArray());
                }
            }
            // The second configuration has no privacy password and a short authentication
            // password; the assertion below expects only "good" to remain.
            var configurations = new SnmpV3Configurations
            {
                Configurations = new[]
                {
                    new SnmpV3Configuration { ConfigurationGuid = "1", ConfigurationName = "good", Username = "snmpuser", AuthenticationProtocol = "SHA", AuthenticationPassword = Encrypt("authpass123"), PrivacyProtocol = "AES", PrivacyPassword = Encrypt("privpass123") },
                    new SnmpV3Configuration { ConfigurationGuid = "2", ConfigurationName = "short", Username = "u", AuthenticationProtocol = "SHA", AuthenticationPassword = Encrypt("short") }
                }
            };
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(SnmpV3Configurations)).WriteObject(ms, configurations);
                // The configurations are serialized to JSON and stored on the server through the
                // admin API. The agent only sees them after RefreshSettings.
                TestAgent.Admin("PUT", "customers/" + TestAgent.Customer.Id + "/snmpconfigurations", ms.ToArray());
            }

            SnmpConfigurationsManager.Instance.RefreshSettings();

            // Single() throws unless exactly one configuration survived.
            var v3 = SnmpConfigurationsManager.Instance.SnmpV3ConfigurationList.Single();
            Assert.Equal("good", v3.ConfigurationName);
            Assert.Equal("authpass123", v3.AuthenticationPassword);
            Assert.Equal("privpass123", v3.PrivacyPassword);
        }

        private static Process StartSnmpd(out int port)
        {
            var directory = Path.Combine(TestAgent.DataPath, "snmpd");
            Directory.CreateDirectory(directory);
            // Gives each process its own port in the range 17161–18160. For example, a process id
            // of 4321 gives 17161 + 321 = 17482.
            port = 17161 + Process.GetCurrentProcess().Id % 1000;
            var config = Path.Combine(directory, "snmpd.conf");
            // The {PORT} placeholder in the test data config is replaced with the chosen port.
            File.WriteAllText(config, File.ReadAllText(Path.Combine(TestAgent.TestDataDirectory, "snmpd.conf")).Replace("{PORT}", port.ToString()));
            // -f keeps snmpd in the foreground so Kill stops it, -Lo logs to standard output, and
            // -C -c makes it read only the generated config.
            var start = new ProcessStartInfo("/usr/sbin/snmpd", "-f -Lo -C -c " + config) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // SNMP_PERSISTENT_DIR points snmpd's persistent files at the test folder.
            start.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = directory;
            start.EnvironmentVariables["MIBS"] = "";
            return Process.Start(start);
        }

        [Fact]
        public void MonitorsThePrinterLifeCountWhileAJobPrints()
        {
            using (var snmpd = StartSnmpd(out var port))
            {
                try
                {
                    // the device monitor's registry settings; the first community is not served
                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ElteLix\PrintAgent\DeviceMonitor"))
                    {
                        key.SetValue("SnmpPort", port);
                        // Communities are separated by semicolons and tried in order. The 300 ms
                        // timeout keeps the failed first community short.
                        key.SetValue("SnmpCommunities", "private;public");
                        key.SetValue("SnmpRequestTimeout", 300);
                        key.SetValue("RunMode", 2);
                    }
                    IPrintAgentInterop agent = new PrintAgentInterop();
                    var monitor = agent.DeviceMonitor;
                    var jobGuid = Guid.NewGuid().ToString();
                    monitor.MonitorPrinter("Office", "127.0.0.1");
                    monitor.StartMonitoringJob("Office", jobGuid);
                    monitor.IsMonitoringJob(jobGuid, out var monitoring);
                    Assert.True(monitoring);
                    // Sets the page counter count to 2, the value asserted as PageCounterCount
                    // below.
                    monitor.AssignPageCounterCount(jobGuid, 2);

                    var job = DeviceMonitoringManager.Instance.Jobs.Single(j => j.JobGuid == jobGuid);
                    // Polls for up to 50 × 200 ms = 10 seconds, stopping as soon as the life count
                    // read by SNMP arrives.
                    for (int i = 0; i < 50 && job.FinalLifeCount != 12345; i++)
                        Thread.Sleep(200);
                    Assert.Equal(12345, job.FinalLifeCount);
                    Assert.Equal(12345, job.Device.LastLifeCount);
                    Assert.Equal(DeviceState.Busy, job.Device.DeviceState);
                    Assert.Equal(JobState.Printing, job.JobState);
                    Assert.Equal(2, job.PageCounterCount);
                }
                finally
                {
                    // The false argument keeps the delete from throwing if the key is already
                    // gone.
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ElteLix\PrintAgent\DeviceMonitor", false);
                    snmpd.Kill();
                    snmpd.WaitForExit(5000);
                }
            }
        }

        [Fact]
        public void FinishesAMonitoredJobAfterThreeIdlePolls()
        {
            // Uses a new manager with default configuration and no SNMP; job states are fed in
            // directly.
            var manager = new DeviceMonitoringManager(new DeviceMonitorConfiguration());
            var jobGuid = Guid.NewGuid().ToString();
            manager.MonitorPrinter("Office", "127.0.0.1");
            manager.StartMonitoringJob("Office", jobGuid);
            manager.AssignPageCounterCount(jobGuid, 2);
            var job = manager.Jobs.Single();
            // The job starts at life count 100 while the printer is printing.
            manager.ProcessJobState(job.Device, 100, AssetDataEnums.PrinterStatus.Printing);

            // Three idle polls at count 102 end monitoring: the idle count reaches 3, the device's
            // JobMonitoring is cleared, and the job goes Idle with a Failed result.
            for (int i = 0; i < 3; i++)
                manager.ProcessJobState(job.Device, 102, AssetDataEnums.PrinterStatus.Idle);

            Assert.Equal(3, job.Device.ConsecutiveIdlesCount);
            Assert.Null(job.Device.JobMonitoring);
            Assert.Equal(JobState.Idle, job.JobState);
            Assert.Equal(MonitorResult.Failed, job.MonitorResult);
        }

        [Fact]
        public void QueriesAPrinterBySnmpThroughAssetManagement()
        {
            using (var snmpd = StartSnmpd(out var port))
            {
                try
                {
                    Assert.NotNull(AgentRegistration.GetDefaultAgentRegistration() ?? AgentRegistration.GetDefaultAgentRegistration());
                    TestAgent.PutSettings(s => { s.SNMP.Port = port; s.SNMP.TimeoutInMilliseconds = 500; s.SNMP.Retries = 1; });
                    Snmp snmp = null;
                    // Up to 10 attempts, 200 ms apart, stopping once a serial number is read, so a
                    // slow snmpd start does not fail the test.
                    for (int attempt = 0; attempt < 10 && snmp?.SerialNumber == null; attempt++)
                    {
                        Thread.Sleep(200);
                        // Drops the cached reading so each attempt queries snmpd again.
                        ElteLix.PrintAgent.MemCache.Default.Remove("Snmp:127.0.0.1");
                        try { snmp = ElteLix.PrintAgent.Interop.AssetManagement.TransformToSnmp(new ElteLix.PrintAgent.Interop.AssetManagement().GetInformationSnmp("127.0.0.1")); }
                        catch (Exception) { }
                    }
                    // The null-conditional allows for every attempt failing; in that case the
                    // comparison fails here instead of throwing on snmp.
                    Assert.Equal("CNB1234567", snmp?.SerialNumber);
                    Assert.Equal("Floor 2", snmp.Location);
                    Assert.Equal("HP LaserJet 400 M401", snmp.DeviceDescription);
                }
                finally
                {
                    snmpd.Kill();
                    snmpd.WaitForExit(5000);
                }
            }
        }
    }
}
