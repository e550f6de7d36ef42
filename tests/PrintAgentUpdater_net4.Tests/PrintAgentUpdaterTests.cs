using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using ElteLix.PrintAgent.Updater;
using Microsoft.Win32;
using Xunit;

namespace ElteLix.PrintAgent.PrintAgentUpdater.Tests
{
    /// <summary>
    /// Runs the steps of PrintAgentUpdater.Run that work off Windows (initialize, validate, files,
    /// registry, version commit) against an install folder and a registry made here. Mono keeps the
    /// registry in MONO_REGISTRY_PATH, set to a folder of this test before anything reads it.
    /// </summary>
    public class PrintAgentUpdaterTests : IDisposable
    {
        private const string AgentKey = @"SOFTWARE\ElteLix\PrintAgent";
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\IXVEVO GarnoDor Service";
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "PrintAgentUpdaterTests-" + Process.GetCurrentProcess().Id);
        private static readonly string ExeFolder = Path.GetDirectoryName(typeof(UpdaterBase).Assembly.Location);
        private readonly string install = Path.Combine(Root, "install");
        private readonly string data = Path.Combine(Root, "data");
        private readonly string package = Path.Combine(ExeFolder, "package");

        static PrintAgentUpdaterTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public PrintAgentUpdaterTests()
        {
            foreach (var dir in new[] { install, data, Path.Combine(package, "x64"), Path.Combine(package, "x86") })
                Directory.CreateDirectory(dir);
            using (var key = Registry.LocalMachine.CreateSubKey(AgentKey))
            {
                key.SetValue("Path", install);
                key.SetValue("ApplicationDataPath", data);
                key.SetValue("Version", "0.0.0.1");
            }
            Registry.LocalMachine.CreateSubKey(ServiceKey).Dispose();
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(ExeFolder, "Manifest.txt"));
            Directory.Delete(package, true);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ElteLix", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM", false);
            Directory.Delete(Root, true);
        }

        private static UpdaterBase NewUpdater(params string[] args)
        {
            var type = typeof(Program).Assembly.GetType("ElteLix.PrintAgent.PrintAgentUpdater.PrintAgentUpdater");
            return (UpdaterBase)Activator.CreateInstance(type, new Usage(args), new AppInfo());
        }

        private static void Step(UpdaterBase updater, string name, object argument)
        {
            try
            {
                updater.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(updater, new[] { argument });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        private void WritePackage(string manifest)
        {
            File.WriteAllText(Path.Combine(package, "Agent.config"), "new");
            File.WriteAllText(Path.Combine(package, "x64", "native.dll"), "x64");
            File.WriteAllText(Path.Combine(package, "x86", "native.dll"), "x86");
            string zip = Path.Combine(package, "Electron.zip");
            File.Delete(zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("electron.exe").Open()))
                writer.Write("app");
            File.WriteAllText(Path.Combine(ExeFolder, "Manifest.txt"), manifest);
        }

        private string BackupFolder { get { return Path.Combine(install, string.Format("Backup\\{0}", Helper.UpdaterVersion)); } }

        [Fact]
        public void UpdateCopiesTheManifestWithBackupAndRollbackRestoresIt()
        {
            File.WriteAllText(Path.Combine(install, "Agent.config"), "old");
            File.WriteAllText(Path.Combine(install, "System.Threading.dll"), "deprecated");
            WritePackage("package/Agent.config,.\npackage/x64/native.dll,.\npackage/x86/native.dll,.\npackage/Electron.zip,.\n");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ElteLix\PrintAgent\PrintTracker\PrintProfiler\Log").Dispose();

            var update = NewUpdater();
            Step(update, "InitializeUpdater", false);
            Step(update, "ValidateUpdater", false);
            Step(update, "UpdateFiles", false);
            Step(update, "UpdateRegistry", false);
            Step(update, "CommitVersion", update.UpdaterVersion);

            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "Agent.config")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(BackupFolder, "Agent.config.bak")));
            // Only the package of this system's bitness is copied.
            Assert.Equal(Environment.Is64BitOperatingSystem ? "x64" : "x86", File.ReadAllText(Path.Combine(install, "native.dll")));
            Assert.False(File.Exists(Path.Combine(install, "System.Threading.dll")));
            Assert.Equal("deprecated", File.ReadAllText(Path.Combine(BackupFolder, "System.Threading.dll.bak")));
            Assert.Equal("app", File.ReadAllText(Path.Combine(install, "Electron", "electron.exe")));
            Assert.False(File.Exists(Path.Combine(install, "Electron.zip")));
            Assert.Equal(data, File.ReadAllText(Path.Combine(install, "ApplicationDataPath.txt")));
            using (var key = Registry.LocalMachine.OpenSubKey(AgentKey))
                Assert.Equal(update.UpdaterVersion.ToString(), key.GetValue("Version"));

            var rollback = NewUpdater("/ROLLBACK");
            Step(rollback, "InitializeUpdater", true);
            Step(rollback, "ValidateUpdater", true);
            Step(rollback, "UpdateFiles", true);

            Assert.Equal("old", File.ReadAllText(Path.Combine(install, "Agent.config")));
            Assert.Equal("deprecated", File.ReadAllText(Path.Combine(install, "System.Threading.dll")));
            Assert.False(File.Exists(Path.Combine(install, "native.dll")));
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ElteLix\PrintAgent\PrintTracker\PrintProfiler"))
                Assert.Equal(1, key.GetValue("TrackingMode"));
        }

        [Fact]
        public void ValidationRefusesBadPackagesAndInstalls()
        {
            WritePackage("package/Missing.dll,.\n");
            var missing = NewUpdater();
            Step(missing, "InitializeUpdater", false);
            Assert.Equal(UpdateResults.InvalidManifestFile, Assert.Throws<UpdateException>(() => Step(missing, "ValidateUpdater", false)).Reason);

            WritePackage("package/Agent.config,.\n");
            Registry.LocalMachine.OpenSubKey(AgentKey, true).SetValue("Version", Helper.UpdaterVersion.ToString());
            var same = NewUpdater();
            Step(same, "InitializeUpdater", false);
            Assert.Equal(UpdateResults.VersionMismatch, Assert.Throws<UpdateException>(() => Step(same, "ValidateUpdater", false)).Reason);

            // Three failed updates with this updater version block a fourth; failed rollbacks do not count.
            Registry.LocalMachine.OpenSubKey(AgentKey, true).SetValue("Version", "0.0.0.1");
            Directory.CreateDirectory(Path.Combine(data, "Diagnostics"));
            string failure = string.Format("Failure|Update|{0}|2026-01-01T00:00:00", Helper.UpdaterVersion);
            File.WriteAllLines(Path.Combine(data, "Diagnostics", "PrintAgentUpdateHistory.txt"), new[] { failure, failure, failure.Replace("Update", "Rollback") });
            var twice = NewUpdater();
            Step(twice, "InitializeUpdater", false);
            Step(twice, "ValidateUpdater", false);
            File.AppendAllText(Path.Combine(data, "Diagnostics", "PrintAgentUpdateHistory.txt"), failure + Environment.NewLine);
            var thrice = NewUpdater();
            Step(thrice, "InitializeUpdater", false);
            Assert.Equal(UpdateResults.ReachMaxUpdateRetryLimit, Assert.Throws<UpdateException>(() => Step(thrice, "ValidateUpdater", false)).Reason);

            Registry.LocalMachine.OpenSubKey(AgentKey, true).SetValue("ProductBrand", "Other");
            var brand = NewUpdater();
            Step(brand, "InitializeUpdater", false);
            Assert.Equal(UpdateResults.VersionBrandMismatch, Assert.Throws<UpdateException>(() => Step(brand, "ValidateUpdater", false)).Reason);

            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey);
            Registry.LocalMachine.OpenSubKey(AgentKey, true).DeleteValue("ProductBrand");
            var noService = NewUpdater();
            Step(noService, "InitializeUpdater", false);
            Assert.Equal(UpdateResults.InvalidAgentInstall, Assert.Throws<UpdateException>(() => Step(noService, "ValidateUpdater", false)).Reason);
        }

        [Fact]
        public void ProgramRefusesAnUnknownSwitch()
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" /Bogus")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            using (var program = Process.Start(start))
            {
                string error = program.StandardError.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
                Assert.True(255 == program.ExitCode, error);
                Assert.Contains("Unknown argument '/BOGUS'", error);
            }
        }
    }
}
