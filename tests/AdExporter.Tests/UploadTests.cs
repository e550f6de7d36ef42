/*
 * Calls the exporter's private static Main inside this test process with /Upload. Before the call,
 * the test sets up what an installed and registered agent leaves behind. It then checks that the
 * CSV lands in the agent's store and reaches the server stub. An in-memory key-value store stands
 * in for the agent's storage through LocalConfigImpl's factory and holds the application data
 * path. The server stub runs on a free loopback port, supplies the install configuration used for
 * registration, and records uploaded user imports per customer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Server;
using ElteLix.PrintAgent.Tests;
using Xunit;

namespace AdExporter.Tests
{
    /// <summary>
    /// AdExporter's Main in this process, on an installed agent (LocalConfigImpl on an in-memory store with an
    /// ApplicationDataPath) registered from the InstallConfig.ini of the server stand-in on 127.0.0.1.
    /// </summary>
    public class UploadTests : IClassFixture<SlapdFixture>
    {
        private readonly SlapdFixture slapd;

        public UploadTests(SlapdFixture slapd)
        {
            this.slapd = slapd;
        }

        [Fact]
        public void UploadExportsIntoTheAgentStoreAndSendsTheCsvToTheServer()
        {
            // A fresh folder per run keeps deployment, registration, settings and store files from
            // earlier runs out of the way.
            string dataPath = Path.Combine(Path.GetTempPath(), "adexport-" + Guid.NewGuid().ToString("N"));
            var store = new MemoryStorage();
            store.WriteString(StorageType.Main, "ApplicationDataPath", dataPath);
            // The factory is static, so it stays set for all later code in this process that asks
            // LocalConfigImpl for storage.
            LocalConfigImpl.KeyValueStorageFactory = () => store;

            // The free port is taken as in the slapd fixture: bind to port 0, read the port,
            // release it, and hand it to the stub as its base URL.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new BeaconServerStub("http://127.0.0.1:" + port + "/");
            server.Start();
            var customer = server.CreateCustomer("Acme");
            Directory.CreateDirectory(Path.Combine(dataPath, "Deployment"));
            // Both deployment and registration files are written before the registration check
            // below, which is expected to register from them.
            File.WriteAllText(Path.Combine(dataPath, "Deployment", "InstallConfig.ini"), server.InstallConfig(customer));
            Directory.CreateDirectory(Path.Combine(dataPath, "Registration"));
            File.WriteAllText(Path.Combine(dataPath, "Registration", "Setup.ini"), "OperatingMode=Default\r\nServerUrl=" + server.BaseUri + "\r\n");
            // What the installed agent did at its first start: register with the server.
            Assert.True(ElteLix.PrintAgent.Registration.AgentRegistration.GetDefaultAgentRegistration().IsRegistered);
            // The agent's AppData holds the settings (SettingsCache\ActiveDirectorySettings.xml, a Windows path).
            Directory.CreateDirectory(Path.Combine(dataPath, "SettingsCache")); // the folder the path maps to under MONO_IOMAP=all
            // The settings filter on uid=bob and search from the suffix, so one user with a single
            // Email column is expected.
            File.WriteAllText(Path.Combine(dataPath, "SettingsCache\\ActiveDirectorySettings.xml"),
                "<ActiveDirectorySettings xmlns=\"http://www.vendor.example/Beacon\"><LdapConfiguration><ListUsersFilter>(uid=bob)</ListUsersFilter>" +
                "<SearchPaths><Path>" + slapd.LdapPath() + "</Path></SearchPaths></LdapConfiguration>" +
                "<Fields><Field Name=\"Email\"><Mapping Property=\"mail\" /></Field></Fields></ActiveDirectorySettings>");

            // Main is found by reflection as a non-public static method of the exporter's Program
            // type; its int result comes back boxed and is compared with 0.
            MethodInfo main = Assembly.Load("AdExporter").GetType("ElteLix.PrintAgent.AdExporter.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/Upload" } }));

            // Single fails if the export wrote no CSV or more than one into Stores\HrExport; this
            // backslash path maps to folders the same way as the settings path.
            string csv = Directory.GetFiles(Path.Combine(dataPath, "Stores\\HrExport"), "HrExport_*.csv").Single();
            KeyValuePair<string, byte[]> upload = customer.UserImports.Single();
            // The upload is keyed by the CSV's file name and carries the file bytes, which are
            // decoded as UTF-8 here.
            Assert.Equal(Path.GetFileName(csv), upload.Key);
            Assert.Contains("bob.stone@corp.example", Encoding.UTF8.GetString(upload.Value));
        }

        /// <summary>
        /// Keys join the storage type name and the key, e.g. Main and ApplicationDataPath give
        /// MainApplicationDataPath; a missing key reads as null.
        /// </summary>
        private sealed class MemoryStorage : IKeyValueStorage
        {
            private readonly Dictionary<string, string> values = new Dictionary<string, string>();

            public string ReadString(StorageType storageType, string key, bool throwOnError = false)
            {
                // Both methods lock the dictionary, so concurrent callers see whole reads and
                // writes.
                lock (values) return values.TryGetValue(storageType + key, out var value) ? value : null;
            }

            public void WriteString(StorageType storageType, string key, string value)
            {
                lock (values) values[storageType + key] = value;
            }
        }
    }
}
