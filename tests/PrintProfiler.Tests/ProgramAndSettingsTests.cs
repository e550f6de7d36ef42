/*
 * Covers the PrintProfiler program's start-up and the Settings class, which reads its values from
 * the tracker registry key. The constructor and Dispose both delete that key, so every test begins
 * with nothing stored and leaves nothing behind. RunProgram starts the executable as a separate
 * process and returns its exit code and standard error. The settings tests write values with
 * RegistryOperations and then read them back through Settings properties.
 */
using System;
using System.Diagnostics;
using ElteLix.Library;
using Microsoft.Win32;
using Xunit;

namespace ElteLix.PrintAgent.PrintTracker.Tests
{
    public class ProgramAndSettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the key is cleared before every test.
        /// </summary>
        public ProgramAndSettingsTests()
        {
            TestSupport.DeleteTrackerKey();
        }

        public void Dispose()
        {
            TestSupport.DeleteTrackerKey();
        }

        /// <summary> Starts PrintProfiler.exe as its own process (with mono when the tests run under Mono). </summary>
        static int RunProgram(out string error)
        {
            // The test assembly's copy of the program, located through the Profiler type.
            var exe = typeof(Profiler).Assembly.Location;
            var onMono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the assembly is run by the mono executable, with the path quoted as its
            // argument; otherwise the executable is started directly with no arguments.
            var start = new ProcessStartInfo(onMono ? "mono" : exe, onMono ? "\"" + exe + "\"" : string.Empty)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Standard error is read to the end before waiting, so the child cannot block on a
                // full pipe while the test waits for it to exit.
                error = process.StandardError.ReadToEnd();
                // Fails the test if the program has not exited within 60 seconds.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void StartExitsWithOneWhileTheProfilerIsNotEnabled()
        {
            string error;
            // No profiler key exists, so the program exits with code 1.
            Assert.Equal(1, RunProgram(out error));
            Assert.Contains("The profiler is not enabled.", error);

            RegistryOperations.CreateRegistryKey(Settings.ProfilerRegistryKey);
            // The key exists but Enabled is 0, which still gives exit code 1.
            RegistryOperations.WriteRegistryValue(Settings.ProfilerRegistryKey, Resources.Registry.EnabledValue, 0, RegistryValueKind.DWord);
            Assert.Equal(1, RunProgram(out error));

            // Enabled, the start goes on to the profiler, which fails here for want of a spool folder.
            RegistryOperations.WriteRegistryValue(Settings.ProfilerRegistryKey, Resources.Registry.EnabledValue, 1, RegistryValueKind.DWord);
            Assert.Equal(2, RunProgram(out error));
            Assert.Contains("An error occurred while attempting to run the profiler", error);
        }

        [Fact]
        public void SettingsComeFromTheRegistryOrTheirDefaults()
        {
            var profilerKey = Settings.ProfilerRegistryKey;
            // The profiler key is the PrScoutProfiler subkey of the tracker root key.
            Assert.Equal(TestSupport.TrackerRootKey + @"\PrScoutProfiler", profilerKey);

            // Nothing stored: the defaults, and a profiler that counts as faulted.
            Assert.False(Settings.ProfilerEnabled);
            // With no Faulted value stored the profiler counts as faulted.
            Assert.True(Settings.ProfilerFaulted);
            Assert.Equal(1000, Settings.FaultCheckJobFrequency);
            Assert.Equal(TimeSpan.FromMinutes(2), Settings.QueueMonitorPollPeriod);
            Assert.Equal(string.Empty, Settings.JobTag);
            Assert.Empty(Settings.StalledJobPurgeStates);

            // The StalledJobPurgeStates subkey and the FaultTolerance subkey must exist before
            // values are written into them.
            RegistryOperations.CreateRegistryKey(profilerKey + @"\StalledJobPurgeStates");
            RegistryOperations.CreateRegistryKey(TestSupport.TrackerRootKey + @"\FaultTolerance");
            RegistryOperations.WriteRegistryValue(profilerKey, "MaxPrintJobProcessingFailures", 7, RegistryValueKind.DWord);
            // Stored as a string and parsed as a TimeSpan, so "00:00:30" is read back as 30
            // seconds.
            RegistryOperations.WriteRegistryValue(profilerKey, "MissedJobPollPeriod", "00:00:30", RegistryValueKind.String);
            RegistryOperations.WriteRegistryValue(profilerKey, "<TAG>", " (OM)", RegistryValueKind.String);
            // The DWORD value 3 under the purge-states subkey is read back as the flag set Paused
            // | Error, keyed by the value's name.
            RegistryOperations.WriteRegistryValue(profilerKey + @"\StalledJobPurgeStates", "PausedError", 3, RegistryValueKind.DWord);
            RegistryOperations.WriteRegistryValue(TestSupport.TrackerRootKey, "SpoolDirectory", "/var/spool/tracker", RegistryValueKind.String);
            RegistryOperations.WriteRegistryValue(TestSupport.TrackerRootKey + @"\FaultTolerance", "FaultCheckJobFrequency", 25, RegistryValueKind.DWord);

            Assert.Equal(7, Settings.MaxPrintJobProcessingFailures);
            Assert.Equal(TimeSpan.FromSeconds(30), Settings.MissedJobPollPeriod);
            Assert.Equal(" (OM)", Settings.JobTag);
            Assert.Equal(PrintJobStatus.Paused | PrintJobStatus.Error, Settings.StalledJobPurgeStates["PausedError"]);
            // The spool directory and fault-check frequency are read from the tracker root key and
            // its FaultTolerance subkey, not from the profiler key.
            Assert.Equal("/var/spool/tracker", Settings.TrackerSpoolDirectory);
            Assert.Equal(25, Settings.FaultCheckJobFrequency);
        }

        [Fact]
        public void FaultedIsOnlyRecordedWhileFaultCheckingIsEnabled()
        {
            var faultToleranceKey = TestSupport.TrackerRootKey + @"\FaultTolerance";
            RegistryOperations.CreateRegistryKey(faultToleranceKey);
            RegistryOperations.CreateRegistryKey(Settings.ProfilerRegistryKey);
            // Fault checking is turned off first.
            RegistryOperations.WriteRegistryValue(faultToleranceKey, "FaultCheckingEnabled", 0, RegistryValueKind.DWord);

            Settings.ProfilerFaulted = false;
            // Clearing the flag is still written as 0 while fault checking is off.
            Assert.Equal(0, RegistryOperations.ReadRegistryValue(Settings.ProfilerRegistryKey, "Faulted"));
            Settings.ProfilerFaulted = true;
            // Setting the flag while checking is off leaves it reading false.
            Assert.False(Settings.ProfilerFaulted);

            RegistryOperations.WriteRegistryValue(faultToleranceKey, "FaultCheckingEnabled", 1, RegistryValueKind.DWord);
            // Once FaultCheckingEnabled is 1, setting the flag stores 1 and reads back true.
            Settings.ProfilerFaulted = true;
            Assert.Equal(1, RegistryOperations.ReadRegistryValue(Settings.ProfilerRegistryKey, "Faulted"));
            Assert.True(Settings.ProfilerFaulted);
        }
    }
}
