/*
 * Exercises the Mac daemon executable and its Mac implementations against a real CUPS setup and
 * local files. Some tests run the assembly under mono as a child process, either for a
 * command-line switch or as an interactive daemon queried over a Unix domain socket; the others
 * register the Mac classes in the static ServiceLocator and call them in-process. The MacHost
 * fixture, shared by every test in the class, supplies the CUPS socket, the lpadmin and lpstat
 * helpers and free ports. Settings, templates and offline jobs are read back from under
 * KeyValueStorage.ApplicationDataPath to check what the code stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ElteLix.PrintAgent;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using Ionic.Zip;
using Mono.Unix;
using SecurePullPrint.Service.Mac;
using Xunit;

namespace SpoolerServiceMac.Tests
{
    public class MacDaemonTests : IClassFixture<MacHost>
    {
        /// <summary>
        /// The executable under test is the assembly holding MainClass; child processes run it with
        /// mono.
        /// </summary>
        private static readonly string Exe = typeof(MainClass).Assembly.Location;
        private const string SocketPath = "/tmp/MacSpoolerService/server.socket";
        private readonly MacHost host;

        public MacDaemonTests(MacHost host)
        {
            this.host = host;
            // xUnit builds a new instance for each test, so each test resets the factory to one
            // that returns a new KeyValueStorage.
            LocalConfigImpl.KeyValueStorageFactory = () => new KeyValueStorage();
        }

        /// <summary>
        /// Installs the Mac implementations for all six roles and returns the Printers instance so
        /// a test can drive the CUPS queues directly.
        /// </summary>
        private static Printers RegisterMacClasses()
        {
            var printers = new Printers();
            ServiceLocator.Register(new Registry(), new Services(), new Users(), printers, new Renderer(), new UserScopeStorage());
            return printers;
        }

        [Fact]
        public void Version_IsPrinted_AndRemoveQueues_RemovesOnlyTheSecureCupsQueues()
        {
            // Trim drops the newline around the printed version.
            Assert.Equal("3.21.0.0", MacHost.Run("mono", $"\"{Exe}\" --version").Trim());

            // Two queues point at the secure delivery port and the secure IPP path; the third has
            // another IPP path and must survive -removequeues.
            MacHost.AddQueue("SppSdp", "paagent://SecureDeliveryPort");
            MacHost.AddQueue("SppIpp", "ipp://127.0.0.1:6631/ipp/print/SecurePrinter");
            MacHost.AddQueue("Other", "ipp://127.0.0.1:6631/ipp/print/other");
            Assert.Contains("SppSdp", MacHost.Lpstat());

            MacHost.Run("mono", $"\"{Exe}\" -removequeues");
            var queues = MacHost.Lpstat();
            Assert.DoesNotContain("SppSdp", queues);
            Assert.DoesNotContain("SppIpp", queues);
            Assert.Contains("device for Other:", queues);
            // The test removes its own unrelated queue afterwards, since the switch leaves it in
            // place.
            MacHost.Run("/usr/sbin/lpadmin", "-x Other");
        }

        private static string Ask(string request)
        {
            // The 30 s receive timeout makes a silent daemon fail the read instead of hanging the
            // test.
            using (var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP) { ReceiveTimeout = 30000 })
            {
                socket.Connect(new UnixEndPoint(SocketPath));
                // Requests are a command name ending in a colon, then key=value lines and a blank
                // line, as the callers below build them.
                socket.Send(Encoding.UTF8.GetBytes(request));
                using (var reader = new StreamReader(new NetworkStream(socket)))
                {
                    // ReadToEnd returns only once the daemon closes the connection, so each call
                    // gets one whole reply; trailing newlines are trimmed, e.g. "accepted\n"
                    // becomes "accepted".
                    return reader.ReadToEnd().TrimEnd('\n');
                }
            }
        }

        [Fact]
        public void Daemon_AnswersOnTheDomainSocket_AndKeepsCloudJobsWhileOffline_UntilEnter()
        {
            // The cloud stand-in: the settings and the users' tokens.
            var cloudPort = MacHost.FreePort();
            var cloud = new HttpListener();
            cloud.Prefixes.Add($"http://127.0.0.1:{cloudPort}/api/");
            cloud.Start();
            var tokens = 0;
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = cloud.GetContext(); } catch { return; }
                    // Token requests get tok-1, tok-2 and so on, one number per request across the
                    // test; every other path gets the same answer with a customer id.
                    var answer = context.Request.Url.AbsolutePath.EndsWith("/UserToken")
                        ? $"{{\"AccessToken\":\"tok-{Interlocked.Increment(ref tokens)}\",\"ExpiresIn\":3600}}"
                        : "{\"CustomerId\":\"c-1\"}";
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // PublicAPIs is stored as name=url pairs joined by '|', pointing both APIs at the
            // local listener before the daemon starts.
            KeyValueStorage.Instance.WriteString(StorageType.Main, "PublicAPIs", $"GarnoDorSrApi=http://127.0.0.1:{cloudPort}/api|LoginApi=http://127.0.0.1:{cloudPort}/login");

            // Interactive start (a terminal on stdin): it runs until Enter.
            var psi = new ProcessStartInfo("script", $"-qefc \"mono '{Exe}'\" /dev/null") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // CUPS_SERVER points the daemon's CUPS calls at the fixture's socket.
            psi.EnvironmentVariables["CUPS_SERVER"] = this.host.CupsSocket;
            var started = new ManualResetEventSlim();
            using (var process = Process.Start(psi))
            {
                // The prompt line is the readiness signal; the socket is only queried after it
                // appears.
                process.OutputDataReceived += (s, e) => { if (e.Data?.Contains("Press 'Enter' key to exit...") == true) started.Set(); };
                process.BeginOutputReadLine();
                try
                {
                    Assert.True(started.Wait(60000), "the daemon did not start");

                    // This is the first token request, so the counter yields tok-1.
                    Assert.Equal("access_token tok-1", Ask("GetUserToken:\nuser=root\nforce=false\n\n"));
                    Assert.Equal("accepted", Ask("NotifyJobStatus:\nstatus=Success\nuser=root\njobName=Report\n\n"));
                    var ticket = Ask("GetSessionTicket:\n");
                    Assert.False(string.IsNullOrWhiteSpace(ticket));
                    Assert.DoesNotContain("error", ticket);

                    var job = Path.GetTempFileName();
                    File.WriteAllText(job, "%!PS");
                    var preview = $"PreviewCloudIppJob:\njobId=7\nuser=root\njobName=Report\njobFile={job}\nprinterName=NorthwindSecurePrinter\n\n";
                    // With the cloud reachable, the cloud IPP job is let through with "continue".
                    Assert.Equal("continue", Ask(preview));

                    // The cloud goes away: the next token call fails, and cloud jobs are kept offline.
                    cloud.Close();
                    // With the listener closed, this token request comes back as an error line.
                    Assert.StartsWith("error ", Ask("GetUserToken:\nuser=root\nforce=true\n\n"));
                    // The same preview now gets "offline <id>"; Substring(8) skips the 8
                    // characters of "offline " to leave the id, which names the folder holding the
                    // kept copy of the job file.
                    var offline = Ask(preview);
                    Assert.StartsWith("offline ", offline);
                    var kept = Path.Combine(KeyValueStorage.ApplicationDataPath, "SpoolerService", "OfflineJobs", offline.Substring(8), "job.dat");
                    Assert.Equal("%!PS", File.ReadAllText(kept));
                    File.Delete(job);

                    process.StandardInput.WriteLine();
                    Assert.True(process.WaitForExit(30000), "Enter did not stop the daemon");
                    Assert.Equal(0, process.ExitCode);
                    // A clean exit removes the domain socket file.
                    Assert.False(File.Exists(SocketPath));
                }
                finally
                {
                    if (!process.HasExited) process.Kill();
                    cloud.Close();
                    // Clears the secure CUPS queues whether the test passed or not.
                    MacHost.Run("mono", $"\"{Exe}\" -removequeues");
                }
            }
        }

        [Fact]
        public void SecureQueue_IsCreatedWithLpadmin_AndDirectPrintQueuesCarryTheirPrinterInTheDeviceUri()
        {
            var printers = RegisterMacClasses();
            LocalConfig.Current.SecurePrinterName = ""; // an unset name, as LocalConfig.Save stores it
            printers.CreateQueue();
            // With the name empty, CreateQueue uses the default secure queue name, with the secure
            // delivery port as its device.
            Assert.Contains("device for NorthwindSecurePrinter: paagent://SecureDeliveryPort", MacHost.Lpstat());
            Assert.Equal("NorthwindSecurePrinter", printers.GetInstalledSecurePrintQueueInfo().Name);
            Assert.Equal("Northwind Secure Printer", printers.GetInstalledSecurePrintQueueInfo().Description);
            Assert.StartsWith("ipp://127.0.0.1:", printers.IppUrl);

            try
            {
                // Spaces and slashes are stripped from the queue name, so "Floor 2 / Color"
                // becomes Floor2Color, and creating Floor2Color again returns false.
                Assert.True(printers.CreateDirectPrintQueue(new DirectPrinter { QueueName = "Floor 2 / Color" }));
                Assert.False(printers.CreateDirectPrintQueue(new DirectPrinter { QueueName = "Floor2Color" }));
                // Direct-print queues use the secure delivery port too, with a tag query added to
                // the URI.
                Assert.Contains("device for Floor2Color: paagent://SecureDeliveryPort/?tag=", MacHost.Lpstat());
                Assert.Equal("Floor2Color", printers.ListDirectPrintQueues().Single().QueueName);
                // The lower-case name still finds the queue, and the result carries the name as it
                // was asked.
                Assert.Equal("floor2color", printers.DetectDirectPrint("floor2color").QueueName);
                // Creating direct-print queues leaves the secure queue's info unchanged.
                Assert.Equal("NorthwindSecurePrinter", printers.GetInstalledSecurePrintQueueInfo().Name);

                // The secure queue cannot be deleted as a direct-print queue; the attempt throws.
                Assert.Throws<InvalidOperationException>(() => printers.DeleteDirectPrintQueue("NorthwindSecurePrinter"));
                // The raw name maps to the same queue, so this delete succeeds and the next one
                // finds nothing.
                Assert.True(printers.DeleteDirectPrintQueue("Floor 2 / Color"));
                Assert.False(printers.DeleteDirectPrintQueue("Floor2Color"));
                Assert.Empty(printers.ListDirectPrintQueues());
            }
            finally
            {
                printers.RemoveQueues();
            }
            // RemoveQueues also removes the secure queue.
            Assert.Null(printers.GetInstalledSecurePrintQueueInfo());
        }

        [Fact]
        public void CardRegistration_IsRenderedToPcl_WithTheCode_FromTheEmbeddedOrTheOverrideTemplate()
        {
            RegisterMacClasses();
            var renderer = new Renderer();
            var data = new TemplatePrintData
            {
                TemplatePrintType = TemplatePrintType.Shared,
                Template = "CardRegistrationTemplate.xaml",
                Texts = new Dictionary<string, string> { { "RegistrationCode", "482913" } },
            };
            // The PCL bytes are read as UTF-8 text only so they can be searched for the code.
            var pcl = Encoding.UTF8.GetString(renderer.RenderToRaw(data));
            Assert.Contains("482913", pcl);
            // REGO-CODE is the placeholder the code replaces, so it must not remain in the output.
            Assert.DoesNotContain("REGO-CODE", pcl);
            // ESC E is the PCL reset command, expected at the very start of the output.
            Assert.StartsWith("\u001bE", pcl);
            // An HTML template also renders to non-null output.
            Assert.NotNull(renderer.RenderToRaw(new TemplatePrintData { TemplatePrintType = TemplatePrintType.Shared, Template = "CardRegistrationDisabled.html" }));

            // PrintTemplates.zip: the variant's template wins over the plain and the embedded one.
            var zip = Path.Combine(Path.GetTempPath(), "spp2-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var file = new ZipFile())
            {
                file.AddEntry("Manifest.txt", "version=7\n");
                file.AddEntry("TemplateVariant.txt", "Blue\n");
                // Both PCL files carry the placeholder; only the one prefixed with the variant
                // Blue must be used.
                file.AddEntry("pcl/Blue-Evritro-CardRegistrationTemplate.pcl", Encoding.ASCII.GetBytes("blue REGO-CODE"));
                file.AddEntry("pcl/Evritro-CardRegistrationTemplate.pcl", Encoding.ASCII.GetBytes("plain REGO-CODE"));
                file.Save(zip);
            }
            try
            {
                renderer.UpdateTemplateOverrides(zip);
                Assert.Equal("7", renderer.SharedTemplateVersion);
                // The placeholder in the variant's file is replaced: "blue REGO-CODE" becomes
                // "blue 482913".
                Assert.Equal("blue 482913", Encoding.UTF8.GetString(renderer.RenderToRaw(data)));
                // A new Renderer also sees version 7, so the override is kept on disk under the
                // app-data PrintTemplates folder, which the finally block deletes.
                Assert.Equal("7", new Renderer().SharedTemplateVersion);
            }
            finally
            {
                File.Delete(zip);
                File.Delete(Path.Combine(KeyValueStorage.ApplicationDataPath, "SpoolerService", "PrintTemplates", "PrintTemplates.zip"));
            }
        }

        [Fact]
        public void Settings_ComeFromThePlists_UserFilesGoToTheirHome_AndTheMachinePasswordIsKeptEncrypted()
        {
            var storage = KeyValueStorage.Instance;
            // The last pair has no '=' and is dropped, leaving two keys in their written order.
            storage.WriteString(StorageType.Main, "PublicAPIs", "GarnoDorSrApi=https://cloud.test/api|LoginApi=https://cloud.test/login|broken");
            storage.WriteString(StorageType.Main, "ProxyBypassEnabled", "False");
            // Written twice; the later value, True, is the one read back.
            storage.WriteString(StorageType.Main, "ProxyBypassEnabled", "True");
            storage.WriteString(StorageType.Main, "MachineGuid", "0f8fad5b-d9cb-469f-a165-70867728950e");
            // Reload runs before the Registry is built from the stored values.
            storage.Reload();
            var registry = new Registry();
            Assert.Equal(new[] { "GarnoDorSrApi", "LoginApi" }, registry.PublicApis.Keys.ToArray());
            Assert.True(registry.ProxyBypassEnabled);
            Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", registry.BlueprintMachineGuid);
            Assert.Equal(KeyValueStorage.ApplicationDataPath, registry.GarnoDorAppDataPath);
            // The plist on disk holds the value as a string element.
            Assert.Contains("<string>True</string>", File.ReadAllText(KeyValueStorage.MainSettingsFile));

            var user = Environment.UserName;
            var files = new UserScopeStorage();
            files.Write(user, "local", "spp2-test/a.dat", new byte[] { 1, 2 });
            // User files land in a hidden folder under the home directory that getpwnam reports
            // for the user.
            Assert.True(File.Exists(Path.Combine(Mono.Unix.Native.Syscall.getpwnam(user).pw_dir, ".GarnoDor", "spp2-test", "a.dat")));
            Assert.Equal(new byte[] { 1, 2 }, files.Read(user, "local", "spp2-test/a.dat"));
            files.Delete(user, "local", "spp2-test/a.dat");
            // Reading a deleted file gives null rather than throwing.
            Assert.Null(files.Read(user, "local", "spp2-test/a.dat"));
            // Paths that climb out with '..' or are absolute are refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => files.Read(user, "local", "../a.dat"));
            Assert.Throws<ArgumentException>(() => files.Read(user, "local", "/etc/passwd"));

            var password = MachinePasswordManager.GetOrCreateGarnoDorMachinePassword();
            // The second call returns the stored password instead of making a new one.
            Assert.Equal(password, MachinePasswordManager.GetOrCreateGarnoDorMachinePassword());
            var stored = File.ReadAllBytes(MachinePasswordManager.EncryptedPasswordFile);
            // The stored file starts with byte 1 and does not contain the password as UTF-8 text.
            Assert.Equal(1, stored[0]);
            Assert.DoesNotContain(password, Encoding.UTF8.GetString(stored));
        }
    }

    public class MacHelperTests
    {
        [Fact]
        public void ExecuteCmd_ReturnsOutputLargerThanThePipeBuffer()
        {
            // 200000 bytes is well above a typical pipe buffer, so the call only returns all of it
            // if stdout is drained while the child runs.
            var result = MacHelper.ExecuteCmd("/bin/sh", "-c \"head -c 200000 /dev/zero\"", 20000);
            Assert.Equal(200000, result.StdOut.Length);
        }
    }
}
