using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Server;
using Microsoft.Win32;
using Xunit;

namespace ElteLix.ManagedPrintServices.Client.Agent.Tests
{
    /// <summary>
    /// One agent service for all tests, as `AgentService.exe /d` runs it: install record (HKLM in
    /// Mono's registry) pointing at a temp folder, snmpd on 127.0.0.1, the MPS server stand-in and
    /// its CloudConnector endpoint; the service is started first and registered while it waits.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        private readonly Process snmpd;

        public AgentFixture()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), "agentsvc-tests-" + Guid.NewGuid().ToString("N"));
            string profiles = Path.Combine(this.Folder, "AssetManagement", "Profiles");
            Directory.CreateDirectory(profiles);
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles")))
                File.Copy(file, Path.Combine(profiles, Path.GetFileName(file)));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "Status.xml"), Path.Combine(profiles, "Status.xml"));
            AssetManagement.Configuration.AssetManagementConfiguration.ApplicationDataDirectory = Path.GetDirectoryName(profiles);
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = baseKey.CreateSubKey($@"SOFTWARE\{BrandingHelper.CompanyFolderName}\{BrandingHelper.ProductFolderName}"))
                key.SetValue("ApplicationDataPath", Path.Combine(this.Folder, "Agent"));

            this.SnmpPort = 17161 + Process.GetCurrentProcess().Id % 1000;
            string config = Path.Combine(this.Folder, "snmpd.conf");
            File.WriteAllText(config, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "snmpd.conf")).Replace("{PORT}", this.SnmpPort.ToString()));
            // snmpd logs to a file: Mono's async output readers crash the test host when it unloads.
            var start = new ProcessStartInfo("/usr/sbin/snmpd", "-f -Lf " + Path.Combine(this.Folder, "snmpd.log") + " -C -c " + config) { UseShellExecute = false };
            start.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = this.Folder;
            start.EnvironmentVariables["MIBS"] = "";
            this.snmpd = Process.Start(start);

            int wsPort = FreePort();
            this.Server = new MpsServerStub($"http://127.0.0.1:{FreePort()}/mps", Path.Combine(this.Folder, "Server"), $"ws://127.0.0.1:{wsPort}/cloudconnector");
            this.CloudConnector = new CloudConnectorServer(wsPort, this.Server.CustomerId, this.Server.CustomerKeys.PublicKey);
            this.Server.Start();

            var configuration = AgentConfiguration.Instance;
            configuration.Communication.ServerUrl = this.Server.ServerUrl;
            configuration.AgentService.ProcessCollectedDataInterval = TimeSpan.Zero;
            configuration.SaveConfiguration();
            Logger.InitializeDefaultLoggingWithAssetManagement("AgentService");

            // Mono closes its netlink socket by bare fd when the cloud connector's Stop removes the last
            // NetworkAddressChanged handler, and the receive left pending on it can kill the test host: one is kept.
            NetworkChange.NetworkAddressChanged += delegate { };

            // Started before the agent is registered: it waits for the RegisteredEvent.
            this.Service = new AgentService();
            this.Service.Start();
            Thread.Sleep(1000);
            var registration = new AgentRegistration();
            registration.Register(this.Server.RegistrationCode, this.Server.CustomerKeys);
            registration.SaveCustomerKeys();
            registration.SaveRegistration();
            using (var initialized = Utility.CreateSecuredEvent("Global\\8B1CC0B3-8C37-4D6F-AE16-755EA7CE1956-ServiceInitializedEvent"))
                Assert.True(initialized.WaitOne(TimeSpan.FromSeconds(120)), "the agent service did not initialize");
        }

        public string Folder { get; }

        public int SnmpPort { get; }

        public MpsServerStub Server { get; }

        public CloudConnectorServer CloudConnector { get; }

        public AgentService Service { get; }

        /// <summary>
        /// The server offers a service update 99.0: a package without AgentUpdater.exe, so nothing is started.
        /// </summary>
        public void OfferUpdate()
        {
            string downloads = Path.Combine(this.Server.DataFolder, "downloads");
            Directory.CreateDirectory(downloads);
            using (var zip = new Ionic.Zip.ZipFile())
            {
                zip.AddEntry("AgentUpdater.txt", "not the updater");
                zip.Save(Path.Combine(downloads, "AgentUpdate.zip"));
            }

            MpsServerStub.Save(new[] { new Contracts.AgentDownload { Type = Contracts.AgentDownloadType.Service, Version = new Version(99, 0), AppliesToVersion = "*", DownloadLink = this.Server.ServerUrl + "Downloads/AgentUpdate.zip" } }, this.Server.DownloadsFile);
        }

        /// <summary>
        /// Polls a condition (100 ms steps) up to the timeout.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        public void Dispose()
        {
            this.Service.Stop();
            // Mono's net.pipe listener: the Abort in Dispose races the listener's own loop thread, and even after a
            // Close its accept stays blocked on a pool thread, which kills the test host when the domain unloads.
            // So the status host is closed first, then one connection ends that accept.
            ((ServiceHost)typeof(AgentService).GetField("agentStatusServiceHost", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.Service)).Close();
            using (var pipe = new NamedPipeClientStream(".", @"ElteLix\Agent\Service\AgentStatus"))
                pipe.Connect(5000);
            this.Service.Dispose();
            this.CloudConnector.Dispose();
            this.Server.Dispose();
            try { this.snmpd.Kill(); this.snmpd.WaitForExit(5000); } catch (InvalidOperationException) { }
            try { Directory.Delete(this.Folder, true); } catch (IOException) { }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    [CollectionDefinition("agent")]
    public sealed class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
