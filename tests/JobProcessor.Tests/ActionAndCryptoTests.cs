/*
 * Agent-level tests that use TestAgent for server administration, settings and the data folder.
 * One test queues a RemoteLogTransfer action and an update download for the customer, then checks
 * that a status report uploads the logs and that the update is unzipped and started. Others check
 * that logging settings reach the tracing registry keys and that log rotation keeps archives. The
 * rest cover the encryption helpers: password encryption, machine protection, salted "PDv1" blobs
 * with tamper detection, and FipsHMACSHA256 matching HMACSHA256.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.AgentStatus;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Registration;
using Ionic.Zip;
using Xunit;

namespace JobProcessor.Tests
{
    public class ActionAndCryptoTests : AgentTest
    {
        [Fact]
        public void ServerActionUploadsTheLogsAndAnUpdateIsDownloadedUnzippedAndStarted()
        {
            // The second lookup runs only when the first returns null; the test needs a
            // registration either way.
            Assert.NotNull(AgentRegistration.GetDefaultAgentRegistration() ?? AgentRegistration.GetDefaultAgentRegistration());
            var marker = Path.Combine(TestAgent.DataPath, "updater-started");
            var package = Path.Combine(TestAgent.DataPath, "update.zip");
            using (var zip = new ZipFile())
            {
                // The package holds one shell script that writes its own path ($0) into the marker
                // file, showing both that it ran and where from.
                zip.AddEntry("PrintAgentUpdater.sh", Encoding.ASCII.GetBytes("echo \"$0\" > '" + marker + "'\n"));
                zip.Save(package);
            }
            // The package is uploaded first, because its returned link goes into the download
            // record.
            var link = TestAgent.Admin("PUT", "packages/update.zip", File.ReadAllBytes(package));
            var download = new AgentDownload { Type = AgentDownloadType.WindowsUpdate, Version = new Version(2, 0, 0, 0), AppliesToVersion = "*", DownloadLink = link };
            using (var ms = new MemoryStream())
            {
                // The download record is serialized with the data contract serializer and stored
                // for the customer.
                new DataContractJsonSerializer(typeof(AgentDownload)).WriteObject(ms, download);
                TestAgent.Admin("PUT", "customers/" + TestAgent.Customer.Id + "/downloads", ms.ToArray());
            }
            // The queued action asks for a log transfer, and the log file below gives it something
            // to upload.
            TestAgent.Admin("PUT", "customers/" + TestAgent.Customer.Id + "/action", Encoding.UTF8.GetBytes("RemoteLogTransfer"));
            Directory.CreateDirectory(LocalConfig.Current.LogsPath);
            File.AppendAllText(Path.Combine(LocalConfig.Current.LogsPath, "Upload.log"), "agent log line\n");

            // throwOnException makes a failed report raise an exception rather than only return
            // false.
            Assert.True(AgentStatus.ReportAgent(throwOnException: true));

            // The upload completes asynchronously, so the test polls for "Upload.log.zip", whose
            // zip must hold exactly the one file "Upload.log".
            Assert.True(TestAgent.WaitFor(() => TestAgent.Customer.Logs.Any(l => l.Key == "Upload.log.zip")));
            using (var zip = ZipFile.Read(new MemoryStream(TestAgent.Customer.Logs.First(l => l.Key == "Upload.log.zip").Value)))
            {
                Assert.Equal("Upload.log", zip.Entries.Single().FileName);
            }
            // A non-empty marker means the script ran; its content shows it ran from
            // UpdatesWorkingPath, where the package was unzipped.
            Assert.True(TestAgent.WaitFor(() => File.Exists(marker) && new FileInfo(marker).Length > 0));
            Assert.Contains(Path.Combine(LocalConfig.Current.UpdatesWorkingPath, "PrintAgentUpdater.sh"), File.ReadAllText(marker));
        }

        [Fact]
        public void LoggingLevelFromSettingsIsWrittenToTheTracingKeys()
        {
            Assert.NotNull(AgentRegistration.GetDefaultAgentRegistration() ?? AgentRegistration.GetDefaultAgentRegistration());
            const string parent = @"SOFTWARE\Microsoft\Tracing\SppService";
            // The Profiler subkey starts with all values at 0, so any value set afterwards comes
            // from the settings change.
            using (var profiler = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(parent + @"\Profiler"))
            {
                profiler.SetValue("ControlProperty", 0);
                profiler.SetValue("FilterMask", 0);
                profiler.SetValue("DefaultControlProperty", 0);
            }
            try
            {
                // The logging manager is started, then settings with Verbose service logging are
                // pushed.
                ElteLix.PrintAgent.Logging.LoggingManager.Start();
                TestAgent.PutSettings(s => s.RemoteDiagnosticsControl = new ElteLix.PrintAgent.Contracts.AgentSettings.RemoteDiagnosticsControl { ServiceLoggingLevel = ElteLix.PrintAgent.Contracts.AgentSettings.LoggingLevel.Verbose });

                using (var profiler = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(parent + @"\Profiler"))
                {
                    // Verbose = errors, warnings, info and debug (15); on Mac (Utilities.MacOS, also any
                    // Unix) the service level stays at errors only (1).
                    var expected = Utilities.MacOS ? 1 : 15;
                    Assert.Equal(expected, profiler.GetValue("ControlProperty"));
                    Assert.Equal(expected, profiler.GetValue("DefaultControlProperty"));
                    // FilterMask goes from 0 to 3.
                    Assert.Equal(3, profiler.GetValue("FilterMask"));
                }
            }
            finally
            {
                // The whole test key is removed even if an assertion fails; false keeps a missing
                // key from throwing.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(parent, false);
            }
        }

        [Fact]
        public void ProfilerTracingKeyWithoutAFilterMaskIsGivenOne()
        {
            Assert.NotNull(AgentRegistration.GetDefaultAgentRegistration() ?? AgentRegistration.GetDefaultAgentRegistration());
            const string parent = @"SOFTWARE\Microsoft\Tracing\SppService";
            // Only the empty subkey is created, with no values at all, so the test checks that
            // FilterMask 3 gets added.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(parent + @"\Profiler").Dispose();
            try
            {
                ElteLix.PrintAgent.Logging.LoggingManager.Start();
                TestAgent.PutSettings(s => s.RemoteDiagnosticsControl = new ElteLix.PrintAgent.Contracts.AgentSettings.RemoteDiagnosticsControl { ServiceLoggingLevel = ElteLix.PrintAgent.Contracts.AgentSettings.LoggingLevel.Info });

                using (var profiler = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(parent + @"\Profiler"))
                {
                    Assert.Equal(3, profiler.GetValue("FilterMask"));
                }
            }
            finally
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(parent, false);
            }
        }

        [Fact]
        public void TwoLogRotationsWithinOneSecondKeepBothArchives()
        {
            using (var logger = new ElteLix.PrintAgent.Logging.FileLogger("Rotate", Path.Combine(TestAgent.DataPath, "rotation"), false, true, 1 << 20))
            {
                logger.Log("first");
                logger.RotateNow();
                logger.Log("second");
                logger.RotateNow();

                // Both rotations happen well within one second, yet two archives remain, one
                // holding each message.
                var archived = logger.GetArchivedFiles(10).Select(File.ReadAllText).ToList();
                Assert.Equal(2, archived.Count);
                Assert.Contains(archived, text => text.Contains("first"));
                Assert.Contains(archived, text => text.Contains("second"));
            }
        }

        [Fact]
        public void EncryptionHelpersRoundTripAndDetectTampering()
        {
            // A round trip with the same password returns the text; with a different password and
            // throwOnError the call throws a CryptographicException or a type derived from it.
            Assert.Equal("secret", SecurityUtil.Decrypt(SecurityUtil.Encrypt("secret", () => "pw"), () => "pw"));
            Assert.ThrowsAny<CryptographicException>(() => SecurityUtil.Decrypt(SecurityUtil.Encrypt("secret", () => "pw"), () => "other", throwOnError: true));
            // Machine protection round-trips both strings and byte arrays.
            Assert.Equal("machine", SecurityUtil.Unprotect(SecurityUtil.Protect("machine")));
            Assert.Equal("bytes", Encoding.UTF8.GetString(SecurityUtil.Unprotect(SecurityUtil.Protect(Encoding.UTF8.GetBytes("bytes")))));

            var blob = SaltedProtectData.Protect("pw", Encoding.UTF8.GetBytes("data"));
            // A protected blob starts with the ASCII marker "PDv1".
            Assert.Equal("PDv1", Encoding.UTF8.GetString(blob, 0, 4));
            // Flipping one bit inside the blob makes Unprotect throw rather than return altered
            // data.
            blob[blob.Length - 20] ^= 1;
            Assert.Throws<CryptographicException>(() => SaltedProtectData.Unprotect("pw", blob));

            var key = Encoding.UTF8.GetBytes("consumer-secret");
            var data = Encoding.UTF8.GetBytes("PUT\n/path\nDate");
            using (var fips = new FipsHMACSHA256(key))
            using (var reference = new HMACSHA256(key))
            {
                // For the same key and data, the FIPS class must give the same bytes as the
                // framework HMACSHA256.
                Assert.Equal(reference.ComputeHash(data), fips.ComputeHash(data));
            }
        }

        [Fact]
        public void FipsHmacTakesAKeyLongerThanItsBlockAndAKeySetLater()
        {
            // 100 bytes is longer than SHA-256's 64-byte block, so this checks the long-key path;
            // Key must also read back the same as the reference's Key.
            var key = Encoding.UTF8.GetBytes(new string('k', 100));
            var data = Encoding.UTF8.GetBytes("PUT\n/path\nDate");
            using (var fips = new FipsHMACSHA256(key))
            using (var reference = new HMACSHA256(key))
            {
                Assert.Equal(reference.ComputeHash(data), fips.ComputeHash(data));
                Assert.Equal(reference.Key, fips.Key);
            }
            using (var fips = new FipsHMACSHA256(new byte[] { 1 }))
            using (var reference = new HMACSHA256(Encoding.UTF8.GetBytes("consumer-secret")))
            {
                // A key set after construction replaces the one-byte constructor key.
                fips.Key = reference.Key;
                Assert.Equal(reference.ComputeHash(data), fips.ComputeHash(data));
            }
        }

        [Fact]
        public void SitePasswordEncryptionKeepsNonAsciiCharacters()
        {
            // German and Cyrillic characters must survive the round trip unchanged.
            var encrypted = SecurityUtil.EncryptWithPassword("Grüße-пароль", "{PDv1}site-password");
            Assert.Equal("Grüße-пароль", SecurityUtil.DecryptWithPassword(encrypted, "{PDv1}site-password"));
        }

        [Fact]
        public void DecryptReturnsAPlainTextValueAsItIs()
        {
            // A value that was never encrypted comes back unchanged instead of failing.
            Assert.Equal("proxy-secret", SecurityUtil.Decrypt("proxy-secret", () => "pw"));
        }
    }
}
