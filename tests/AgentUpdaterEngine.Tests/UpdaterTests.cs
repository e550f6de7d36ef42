/*
 * Tests the engine's private steps one by one. Each Updater is made without running its
 * constructor, given only the fields a step reads, and its non-public methods are invoked by
 * reflection. Every test works in a temp tree named after the process id: an install folder, a
 * data folder with Diagnostics, and a registry folder. The package files sit in a separate folder
 * beside the engine assembly. Dispose deletes both locations, so history, backups and registry
 * values start empty in each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Updater.Shared;
using Microsoft.Win32;
using Xunit;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater.Tests
{
    /// <summary>
    /// The engine's file patching, rollback, retry limit and shutdown signal. The Updater
    /// constructor refuses any system that is not Windows 7 SP1 or later, so the updater is
    /// prepared here with what InitializeUpdater would have read, and its steps are called as
    /// Update and Rollback call them. Mono keeps the registry in MONO_REGISTRY_PATH.
    /// </summary>
    [Collection("Engine")]
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The process id keeps the tests of one run in the same root while keeping them apart from
        /// other runs.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "AgentUpdaterEngineTests-" + Process.GetCurrentProcess().Id);
        private static readonly string EngineFolder = Path.GetDirectoryName(typeof(Updater).Assembly.Location);
        private readonly string install = Path.Combine(Root, "install");
        private readonly string diagnostics = Path.Combine(Root, "data", "Diagnostics");
        /// <summary>
        /// The update file names are relative paths starting with "UpdaterTestFiles". The package
        /// copies therefore sit under that folder beside the engine assembly, and the installed
        /// copies sit under the same name inside install.
        /// </summary>
        private readonly string package = Path.Combine(EngineFolder, "UpdaterTestFiles");

        static UpdaterTests()
        {
            // Set in the static constructor so that the redirection is in place before any test
            // touches the registry. It holds for the whole process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public UpdaterTests()
        {
            foreach (var dir in new[] { Path.Combine(install, "UpdaterTestFiles"), diagnostics, package })
                Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The package folder lies outside Root, so it needs its own delete.
            Directory.Delete(package, true);
            Directory.Delete(Root, true);
        }

        private Updater NewUpdater(params string[] files)
        {
            // No constructor runs, so every field keeps its default value except the three set
            // below.
            var updater = (Updater)FormatterServices.GetUninitializedObject(typeof(Updater));
            Set(updater, "agentInfo", new AppInfo { InstallPath = install, ApplicationDataPath = Path.Combine(Root, "data"), ApplicationVersion = new Version(0, 0, 0, 1) });
            Set(updater, "updateFileList", files);
            Set(updater, "diagnosticsPath", diagnostics);
            return updater;
        }

        private static void Set(object target, string field, object value)
        {
            typeof(Updater).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        private static object Call(object target, string method, params object[] args)
        {
            try
            {
                // Invoke wraps anything the method throws in TargetInvocationException. Rethrowing
                // the inner exception lets Assert.Throws see the UpdateException itself.
                return typeof(Updater).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        [Fact]
        public void PatchKeepsABackupHistoryAndVersionAndRollbackRestores()
        {
            File.WriteAllText(Path.Combine(install, "UpdaterTestFiles", "a.txt"), "old");
            File.WriteAllText(Path.Combine(package, "a.txt"), "new");
            File.WriteAllText(Path.Combine(package, "b.txt"), "added");
            var updater = NewUpdater("UpdaterTestFiles/a.txt", "UpdaterTestFiles/b.txt");

            // a.txt replaces an existing file, so it gets a backup; b.txt is new to the install.
            Call(updater, "ApplyUpdates");

            string backup = Path.Combine(install, "Backup");
            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "UpdaterTestFiles", "a.txt")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(install, "UpdaterTestFiles", "b.txt")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "UpdaterTestFiles", "a.txt")));
            // Backup.ver lists the pre-update version first, then every file the update wrote,
            // including b.txt, which had no earlier copy.
            Assert.Equal(new[] { "0.0.0.1", "UpdaterTestFiles/a.txt", "UpdaterTestFiles/b.txt" }, File.ReadAllLines(Path.Combine(backup, "Backup.ver")));
            // The history file gets one line per update, starting "Success|Update|", then the
            // updater version and a separator.
            Assert.StartsWith("Success|Update|" + UpdaterShared.UpdaterVersion + "|", File.ReadAllLines(Path.Combine(diagnostics, "AgentUpdateHistory.txt")).Single());
            // After patching, ProductSettings reads the updater's version, which shows the update
            // also records the new version where ProductSettings looks.
            Assert.Equal(UpdaterShared.UpdaterVersion, new Common.AgentConfiguration.ProductSettings(true).Version);

            // The second parameter is filled in by the method. Reflection writes it back into
            // args[1], which is then passed to RollbackUpdate.
            var args = new object[] { backup, null };
            Assert.Equal(new Version(0, 0, 0, 1), Call(updater, "GetRollbackOriginalVersion", args));
            Call(updater, "RollbackUpdate", backup, args[1]);

            // Rollback puts the old a.txt back, removes b.txt because it had no backup, and
            // deletes the Backup folder. Asking for the original version again then fails with
            // RollbackMissingBackup.
            Assert.Equal("old", File.ReadAllText(Path.Combine(install, "UpdaterTestFiles", "a.txt")));
            Assert.False(File.Exists(Path.Combine(install, "UpdaterTestFiles", "b.txt")));
            Assert.False(Directory.Exists(backup));
            Assert.Equal(UpdateResults.RollbackMissingBackup, Assert.Throws<UpdateException>(() => Call(updater, "GetRollbackOriginalVersion", args)).Reason);
        }

        [Fact]
        public void AnUpdateExceptionKeepsItsReasonThroughSerialization()
        {
            // A BinaryFormatter round trip: the Reason must survive deserialization, not just the
            // message.
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, new UpdateException(UpdateResults.CanNotStopServices));
                stream.Position = 0;
                Assert.Equal(UpdateResults.CanNotStopServices, ((UpdateException)formatter.Deserialize(stream)).Reason);
            }
        }

        [Fact]
        public void AServiceThatCannotBeStoppedFailsTheStopStep()
        {
            // Logging is sent to diagnostics so that the test can read UpdaterTests.log
            // afterwards.
            Helper.InitializeLogging("UpdaterTests", diagnostics);
            var updater = NewUpdater();
            // No service has this name, so the stop cannot succeed.
            typeof(Updater).GetProperty("ExistingAgentServiceName", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(updater, "ElteLixNoSuchService");

            // With false this takes the stop path. It logs the failure instead of throwing, since
            // the call returns normally.
            Call(updater, "EnableAgentService", false);

            string log = Path.Combine(diagnostics, "UpdaterTests.log");
            // FileShare.ReadWrite lets the read succeed even if the logger still has the file open
            // for writing.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string text = reader.ReadToEnd();
                Assert.Contains("[Updater](StopAgentService) Failed to stop Agent service", text);
                Assert.DoesNotContain("Agent service successfully stopped", text);
            }
        }

        [Fact]
        public void ThreeFailedUpdatesOfAVersionBlockTheNext()
        {
            var updater = NewUpdater();
            // Two calls with a second argument of true and one with false do not reach the limit.
            // A third true call does, so only the true entries count toward the three, and only
            // for that version; 9.9 has no history.
            Call(updater, "UpdateHistory", false, true);
            Call(updater, "UpdateHistory", false, true);
            Call(updater, "UpdateHistory", false, false);
            Assert.False((bool)Call(updater, "ReachMaxUpdateRetryLimit", UpdaterShared.UpdaterVersion));

            Call(updater, "UpdateHistory", false, true);
            Assert.True((bool)Call(updater, "ReachMaxUpdateRetryLimit", UpdaterShared.UpdaterVersion));
            Assert.False((bool)Call(updater, "ReachMaxUpdateRetryLimit", new Version(9, 9)));
        }

        [Fact]
        public void ClosingTheUIAppsSignalsTheShutdownEvent()
        {
            // The named, manual-reset event is opened before the call, so the signal stays set and
            // WaitOne(0) can check it without waiting.
            using (var shutdown = new EventWaitHandle(false, EventResetMode.ManualReset, ShutdownEventHandler.ShutdownEventName))
            {
                var args = new object[] { null };
                Assert.True((bool)Call(NewUpdater(), "CloseRunningUIApplications", args));
                Assert.True(shutdown.WaitOne(0));
            }
        }
    }
}
