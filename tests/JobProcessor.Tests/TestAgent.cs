using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Registration;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JobProcessor.Tests
{
    /// <summary>
    /// One agent per test run: LocalConfigImpl on an in-memory store with a temp ApplicationDataPath,
    /// registered from an InstallConfig.ini of the server stand-in on 127.0.0.1.
    /// </summary>
    public static class TestAgent
    {
        public static readonly string DataPath = Path.Combine(Path.GetTempPath(), "jobproc-" + Guid.NewGuid().ToString("N"));
        public static readonly BeaconServerStub Server;
        public static readonly BeaconServerStub.Customer Customer;

        static TestAgent()
        {
            // The store must be in place before anything reads LocalConfig.Current, because the
            // agent's whole configuration, including ApplicationDataPath, is read from it.
            var store = new MemoryStorage();
            store.WriteString(StorageType.Main, "ApplicationDataPath", DataPath);
            LocalConfigImpl.KeyValueStorageFactory = () => store;

            Server = new BeaconServerStub("http://127.0.0.1:" + FreeTcpPort() + "/");
            Server.Start();
            Customer = Server.CreateCustomer("Acme");
            Directory.CreateDirectory(Path.Combine(DataPath, "Deployment"));
            Directory.CreateDirectory(Path.Combine(DataPath, "Registration"));
            Directory.CreateDirectory(Path.Combine(DataPath, "AssetManagement", "Profiles"));
            File.WriteAllText(Path.Combine(DataPath, "Deployment", "InstallConfig.ini"), Server.InstallConfig(Customer));
            File.WriteAllText(Path.Combine(DataPath, "Registration", "Setup.ini"), "OperatingMode=Default\r\nServerUrl=" + Server.BaseUri + "\r\n");
            File.Copy(Path.Combine(TestDataDirectory, "GarnoDor.xml"), Path.Combine(DataPath, "AssetManagement", "Profiles", "GarnoDor.xml"));

            // Runs last, after the store and the customer exist, because the key is saved for
            // Customer.Id.
            PublicRsaKey = SaveSecurePullPrintKey();
        }

        public static readonly string PublicRsaKey;

        /// <summary>
        /// The secure-pull-print key the server encrypts SNMPv3 passwords for. A method of its own:
        /// Mono runs SecurePullPrintIdentity's type initializer (which reads LocalConfig.Current)
        /// when it compiles the method that uses it, which must be after the store is set.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string SaveSecurePullPrintKey()
        {
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                var identity = new SecurePullPrintIdentity();
                // The full key pair, private part included, goes into the identity. Only the
                // public XML is returned, for tests that act as the server encrypting passwords.
                identity.SetSecureKey(new SecureKey { CustomerId = Customer.Id, SiteKey = "site", PrivateRsaKey = rsa.ToXmlString(true) });
                identity.SaveLocalEncryptedSecureKey();
                return rsa.ToXmlString(false);
            }
        }

        /// <summary>
        /// Runs the static set-up before a test touches LocalConfig.Current.
        /// </summary>
        public static void Ensure()
        {
        }

        public static string TestDataDirectory => Path.Combine(Path.GetDirectoryName(typeof(TestAgent).Assembly.Location), "TestData");

        public static int FreeTcpPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Puts settings (the defaults changed by <paramref name="change"/>) into the server and has
        /// the agent fetch them.
        /// </summary>
        public static Settings PutSettings(Action<Settings> change)
        {
            PutSettingsOnServerOnly(change);
            SettingsManager.Instance.InvalidateSettings(true);
            return SettingsManager.Instance.Settings;
        }

        public static void PutSettingsOnServerOnly(Action<Settings> change)
        {
            // The change callback runs after DesiredAgentState and DateSettingsUpdated are set, so
            // a test can override either one.
            var settings = SettingsManager.Instance.DefaultSettings;
            settings.DesiredAgentState = DesiredAgentState.Enabled;
            settings.DateSettingsUpdated = DateTime.UtcNow.AddSeconds(-1);
            change?.Invoke(settings);
            using (var ms = new MemoryStream())
            {
                // Serialized as JSON and sent with PUT to admin/customers/{id}/settings.
                new DataContractJsonSerializer(typeof(Settings)).WriteObject(ms, settings);
                Admin("PUT", "customers/" + Customer.Id + "/settings", ms.ToArray());
            }
        }

        public static string Admin(string method, string path, byte[] body)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(Server.BaseUri, "admin/" + path));
            request.Method = method;
            // The body is always written, so a caller passes an empty array when there is nothing
            // to send.
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Checks the condition at least once and then every 50 ms. It returns false only after a
        /// failed check once more than the timeout has passed, so the default of 10000 ms gives
        /// about 200 checks.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }

    public abstract class AgentTest
    {
        protected AgentTest()
        {
            TestAgent.Ensure();
        }
    }

    internal sealed class MemoryStorage : IKeyValueStorage
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public string ReadString(StorageType storageType, string key, bool throwOnError = false)
        {
            // The composite key is the enum name followed by the key, so Main and
            // "ApplicationDataPath" are stored as "MainApplicationDataPath". A missing key returns
            // null, and throwOnError is not used.
            lock (values) return values.TryGetValue(storageType + key, out var value) ? value : null;
        }

        public void WriteString(StorageType storageType, string key, string value)
        {
            lock (values) values[storageType + key] = value;
        }
    }
}
