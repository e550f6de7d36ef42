/*
 * Builds one shared agent environment for the "agent" test collection. It creates a temporary data
 * folder, records it as ApplicationDataPath under the product's HKLM key in the 32-bit registry
 * view, and starts a server stub on a free loopback port. Tests call Reset to clear the
 * registration folder and save the stub's URL as the server. Dispose stops the stub and removes
 * the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Server;
using Microsoft.Win32;
using Xunit;
using AgentConfig = ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration.AgentConfiguration;

namespace AgentConfiguration.Tests
{
    /// <summary>
    /// Points the agent's install record (HKLM in Mono's registry) at a fresh data folder and runs
    /// the MPS server stand-in on 127.0.0.1 as the configured server.
    /// </summary>
    public sealed class AgentEnvironment : IDisposable
    {
        public AgentEnvironment()
        {
            ApplicationDataPath = Path.Combine(Path.GetTempPath(), "mpsui-config-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ApplicationDataPath);
            // The registry value points the agent's configuration at this run's data folder; the
            // same key is written in the 32-bit view.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = baseKey.CreateSubKey($@"SOFTWARE\{BrandingHelper.CompanyFolderName}\{BrandingHelper.ProductFolderName}"))
            {
                key.SetValue("ApplicationDataPath", ApplicationDataPath);
            }

            // Binding to port 0 and stopping the listener yields a free port for the stub.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The stub keeps its data in a server subfolder of the data folder, so Dispose removes
            // it along with everything else.
            Server = new MpsServerStub($"http://127.0.0.1:{port}/", Path.Combine(ApplicationDataPath, "server"), "ws://127.0.0.1:1/");
            Server.Start();
        }

        public string ApplicationDataPath { get; }

        public MpsServerStub Server { get; }

        /// <summary>Forgets any registration and points the configuration at the stand-in.</summary>
        public void Reset()
        {
            var registrationPath = AgentConfig.Instance.Product.RegistrationPath;
            // Deleting and recreating the folder removes the registration and secret files of an
            // earlier test, while the folder stays in place for the next writes.
            if (Directory.Exists(registrationPath)) Directory.Delete(registrationPath, true);
            Directory.CreateDirectory(registrationPath);
            // The trailing slash is trimmed, matching the tests that compare with
            // ServerUrl.TrimEnd('/'), and the value is saved so code that reloads the
            // configuration sees it.
            AgentConfig.Instance.Communication.ServerUrl = Server.ServerUrl.TrimEnd('/');
            AgentConfig.Instance.SaveConfiguration();
        }

        public void Dispose()
        {
            Server.Dispose();
            // The stub is disposed before the folder holding its data is deleted; only an
            // IOException from the delete is ignored.
            try { Directory.Delete(ApplicationDataPath, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The collection definition ties AgentEnvironment to the "agent" collection, so its tests
    /// share one instance that is created once and disposed after them.
    /// </summary>
    [CollectionDefinition("agent")]
    public sealed class AgentCollection : ICollectionFixture<AgentEnvironment>
    {
    }
}
