using System;
using System.Reflection;
using ElteLix.Library;
using Microsoft.Win32;
using Xunit;

namespace ElteLix.PrintAgent.PrintTracker.Tests
{
    public class ProgramAndSettingsTests : IDisposable
    {
        public ProgramAndSettingsTests()
        {
            TestSupport.DeleteTrackerKey();
        }

        public void Dispose()
        {
            TestSupport.DeleteTrackerKey();
        }

        static int RunMain()
        {
            return (int)typeof(Profiler).Assembly.GetType("ElteLix.PrintAgent.PrintTracker.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void StartExitsWithOneWhileTheProfilerIsNotEnabled()
        {
            Assert.Equal(1, RunMain());

            RegistryOperations.WriteRegistryValue(Settings.ProfilerRegistryKey, Resources.Registry.EnabledValue, 0, RegistryValueKind.DWord);
            Assert.Equal(1, RunMain());
        }

        [Fact]
        public void SettingsComeFromTheRegistryOrTheirDefaults()
        {
            var profilerKey = Settings.ProfilerRegistryKey;
            Assert.Equal(TestSupport.TrackerRootKey + @"\PrScoutProfiler", profilerKey);

            // Nothing stored: the defaults, and a profiler that counts as faulted.
            Assert.False(Settings.ProfilerEnabled);
            Assert.True(Settings.ProfilerFaulted);
            Assert.Equal(1000, Settings.FaultCheckJobFrequency);
            Assert.Equal(TimeSpan.FromMinutes(2), Settings.QueueMonitorPollPeriod);
            Assert.Equal(string.Empty, Settings.JobTag);
            Assert.Empty(Settings.StalledJobPurgeStates);

            RegistryOperations.WriteRegistryValue(profilerKey, "MaxPrintJobProcessingFailures", 7, RegistryValueKind.DWord);
            RegistryOperations.WriteRegistryValue(profilerKey, "MissedJobPollPeriod", "00:00:30", RegistryValueKind.String);
            RegistryOperations.WriteRegistryValue(profilerKey, "<TAG>", " (OM)", RegistryValueKind.String);
            RegistryOperations.WriteRegistryValue(profilerKey + @"\StalledJobPurgeStates", "PausedError", 3, RegistryValueKind.DWord);
            RegistryOperations.WriteRegistryValue(TestSupport.TrackerRootKey, "SpoolDirectory", "/var/spool/tracker", RegistryValueKind.String);
            RegistryOperations.WriteRegistryValue(TestSupport.TrackerRootKey + @"\FaultTolerance", "FaultCheckJobFrequency", 25, RegistryValueKind.DWord);

            Assert.Equal(7, Settings.MaxPrintJobProcessingFailures);
            Assert.Equal(TimeSpan.FromSeconds(30), Settings.MissedJobPollPeriod);
            Assert.Equal(" (OM)", Settings.JobTag);
            Assert.Equal(PrintJobStatus.Paused | PrintJobStatus.Error, Settings.StalledJobPurgeStates["PausedError"]);
            Assert.Equal("/var/spool/tracker", Settings.TrackerSpoolDirectory);
            Assert.Equal(25, Settings.FaultCheckJobFrequency);
        }

        [Fact]
        public void FaultedIsOnlyRecordedWhileFaultCheckingIsEnabled()
        {
            var faultToleranceKey = TestSupport.TrackerRootKey + @"\FaultTolerance";
            RegistryOperations.WriteRegistryValue(faultToleranceKey, "FaultCheckingEnabled", 0, RegistryValueKind.DWord);

            Settings.ProfilerFaulted = false;
            Assert.Equal(0, RegistryOperations.ReadRegistryValue(Settings.ProfilerRegistryKey, "Faulted"));
            Settings.ProfilerFaulted = true;
            Assert.False(Settings.ProfilerFaulted);

            RegistryOperations.WriteRegistryValue(faultToleranceKey, "FaultCheckingEnabled", 1, RegistryValueKind.DWord);
            Settings.ProfilerFaulted = true;
            Assert.Equal(1, RegistryOperations.ReadRegistryValue(Settings.ProfilerRegistryKey, "Faulted"));
            Assert.True(Settings.ProfilerFaulted);
        }
    }
}
