/*
 * Runs an snmpd process on the loopback address and shares it with every test in the "snmpd"
 * collection. The constructor copies TestData/snmpd.conf into a new temp directory with {PORT}
 * filled in. It then starts snmpd on that file and polls it with SNMPv1 GETs until one is
 * answered. Dispose kills the process and deletes the directory. It is also called when startup
 * fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using ElteLix.AssetManagement.Library.Snmp;
using Lextm.SharpSnmpLib;
using Xunit;

namespace ElteLix.AssetManagement.Tests
{
    /// <summary>
    /// Starts Debian's snmpd on 127.0.0.1 at a non-standard port with TestData/snmpd.conf.
    /// </summary>
    public sealed class SnmpAgentFixture : IDisposable
    {
        public const string Community = "public";
        public const string V3User = "snmpuser";
        public const string V3AuthPassword = "authpass123";
        public const string V3PrivacyPassword = "privpass123";

        private readonly Process process;
        private readonly string directory;

        public SnmpAgentFixture()
        {
            // Ties the port to the test process id so two test runs on one machine usually get
            // different ports. For example, process 4321 gives 16161 + 321 = 16482, and the full
            // range is 16161 to 17160.
            Port = 16161 + Process.GetCurrentProcess().Id % 1000;
            EndPoint = new IPEndPoint(IPAddress.Loopback, Port);
            directory = Path.Combine(Path.GetTempPath(), "snmpd-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var config = Path.Combine(directory, "snmpd.conf");
            // Only the {PORT} placeholder is rewritten, so the config in TestData stays a
            // template.
            File.WriteAllText(config, File.ReadAllText(Path.Combine(TestDataDirectory, "snmpd.conf")).Replace("{PORT}", Port.ToString()));
            // -f keeps snmpd in the foreground, so this Process is the agent itself and Kill stops
            // it. -C with -c makes snmpd read only the config written above.
            var start = new ProcessStartInfo("/usr/sbin/snmpd", "-f -Lo -C -c " + config)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Keeps the agent's persistent state inside the temp directory, so Dispose removes it
            // too.
            start.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = directory;
            start.EnvironmentVariables["MIBS"] = "";
            process = Process.Start(start);
            // Both redirected pipes are drained asynchronously and discarded, so snmpd never
            // blocks on a full output pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Each try waits up to 200 ms for a reply and 100 ms after a failure, so 50 tries give
            // the agent roughly 15 seconds to come up.
            for (int attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    Messenger.Get(VersionCode.V1, EndPoint, new OctetString(Community), new[] { new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.5.0")) }, 200);
                    return;
                }
                catch (Exception)
                {
                    Thread.Sleep(100);
                }
            }
            // A constructor that throws leaves no object for anyone to dispose, so the cleanup has
            // to happen here.
            Dispose();
            throw new InvalidOperationException("snmpd did not start on port " + Port);
        }

        public static string TestDataDirectory => Path.Combine(Path.GetDirectoryName(typeof(SnmpAgentFixture).Assembly.Location), "TestData");

        public int Port { get; }

        public IPEndPoint EndPoint { get; }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            // Deletes the directory recursively. An IOException, for example from a file still
            // held open, is ignored.
            try { Directory.Delete(directory, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Tests tagged [Collection("snmpd")] get this one fixture instance and are not run in parallel
    /// with each other.
    /// </summary>
    [CollectionDefinition("snmpd")]
    public class SnmpAgentCollection : ICollectionFixture<SnmpAgentFixture>
    {
    }
}
