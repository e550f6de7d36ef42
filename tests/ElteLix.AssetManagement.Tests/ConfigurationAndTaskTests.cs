/*
 * Checks three things: that SNMP protocol settings survive a round trip through XML, that the task
 * framework runs a scheduled action and records it in execution history, and that interval
 * schedules handle a daylight-saving gap. The task test points the static application data
 * directory at a fresh temporary folder and restores it afterwards. It also observes
 * RecordingHandler only through that handler's static fields, so both tests depend on process-wide
 * state rather than on instances they own.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.Library.TaskFramework;
using Xunit;

namespace ElteLix.AssetManagement.Tests
{
    public class ConfigurationAndTaskTests
    {
        [Fact]
        public void ProtocolConfigurationsRoundTripThroughXml()
        {
            var v1 = new SnmpProtocolConfiguration("private");
            // The v3 settings use distinct authentication and privacy phrases, so the XML text can
            // be searched for one of them on its own.
            var v3 = new SnmpProtocolConfiguration(new V3SnmpProtocolConfiguration("office", "ctx", "user1", "SHA", "authsecret", "AES", "privsecret"));

            var v1Xml = v1.ToXml();
            var v3Xml = v3.ToXml();

            // A round trip means the object rebuilt from the XML element compares equal to the
            // original.
            Assert.True(v1.Equals(new SnmpProtocolConfiguration(v1Xml)));
            var back = new SnmpProtocolConfiguration(v3Xml);
            Assert.True(v3.Equals(back));
            // The privacy phrase comes back readable after the round trip, so the XML form has to
            // be reversible by the constructor even though it holds no plain phrase.
            Assert.Equal("privsecret", back.V3SnmpProtocolConfiguration.PrivacyPhrase);
            // Pass phrases are never stored as plain text.
            Assert.DoesNotContain("authsecret", v3Xml.ToString());
            // The XML constructor throws ArgumentException when the VersionCode attribute is 2.
            Assert.Throws<ArgumentException>(() => new SnmpProtocolConfiguration(new System.Xml.Linq.XElement("SnmpProtocolConfiguration", new System.Xml.Linq.XAttribute("VersionCode", 2))));
        }

        /// <summary>
        /// The framework creates its own instance of this handler from the assembly-qualified type
        /// name, so results are passed back through static fields the test reads.
        /// </summary>
        public class RecordingHandler : ITaskActionExecutionHandler
        {
            /// <summary>
            /// Ran is never reset, so once one run has set it, later waits in the same process
            /// return at once.
            /// </summary>
            public static readonly ManualResetEventSlim Ran = new ManualResetEventSlim();
            public static object Configuration;

            public void Execute(object configuration, CancellationTokenSource cancellationTokenSource)
            {
                Configuration = configuration;
                Ran.Set();
            }
        }

        [Fact]
        public void IntervalTaskRunsItsHandlerAndWritesHistory()
        {
            // The "N" format gives 32 hex digits without hyphens, and the Guid keeps repeated or
            // parallel runs from sharing a folder.
            var directory = Path.Combine(Path.GetTempPath(), "tasks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var previous = AssetManagementConfiguration.ApplicationDataDirectory;
            // The setting is static, so the finally block restores the previous value.
            AssetManagementConfiguration.ApplicationDataDirectory = directory;
            var schedules = new TaskSchedules { EnableTaskExecutionHistory = true };
            var schedule = new TaskSchedule { Identifier = "S1", Name = "Polling" };
            try
            {
                // With a one-minute interval and a start ten minutes in the past, a slot is
                // already due, so the test expects a run within the ten-second wait below.
                var task = new Task { Identifier = "T1", Name = "Poll", ExecutionPolicy = TaskExecutionPolicy.SingleInstance, Schedule = new IntervalSchedule(TimeSpan.FromMinutes(1), DateTime.Now.AddMinutes(-10)) };
                // Configuration is the object later handed to Execute, which the test checks
                // against "poll-config".
                task.Add(new TaskAction { Identifier = "A1", Type = typeof(RecordingHandler).AssemblyQualifiedName, Configuration = "poll-config" });
                schedule.Add(task);

                // Saved and loaded schedules keep their tasks.
                var file = Path.Combine(directory, "schedules.xml");
                // Persistence is checked on a separate collection holding only S2, so saving and
                // loading never touches the schedule that is about to run.
                var copy = new TaskSchedules();
                copy.Add(new TaskSchedule { Identifier = "S2", Name = "Copy" });
                copy.SaveToFile(file);
                Assert.Equal("Copy", TaskSchedules.LoadFromFile(file).Single().Name);

                // Adding the schedule to the history-enabled collection is the step that sets the
                // task running.
                schedules.Add(schedule);

                Assert.True(RecordingHandler.Ran.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal("poll-config", RecordingHandler.Configuration);
                // Ran is set inside Execute, before the run can be marked finished in history, so
                // this polls up to 50 × 100 ms, about five seconds, for the completed entry.
                for (int i = 0; i < 50 && !Completed(schedules); i++)
                    Thread.Sleep(100);
                Assert.True(Completed(schedules));
            }
            finally
            {
                // Removing the schedule first stops further runs before the folder is deleted
                // along with its contents.
                schedules.Remove(schedule);
                AssetManagementConfiguration.ApplicationDataDirectory = previous;
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void IndexerAddsAScheduleWithANewIdentifier()
        {
            var schedules = new TaskSchedules();
            try
            {
                // The new schedule has no Identifier of its own; the indexer key is what it is
                // found by afterwards.
                schedules["NEW"] = new TaskSchedule { Name = "Added" };

                Assert.Equal("Added", schedules.TaskSchedule("NEW").Name);
            }
            finally
            {
                schedules.Remove("NEW");
            }
        }

        [Fact]
        public void IntervalScheduleSkipsTheHourLostToDaylightSaving()
        {
            // UTC+0 in winter, one hour ahead from 01:00 on the last Sunday of March (01:00-02:00 does not exist).
            var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 1, 0, 0), 3, 5, DayOfWeek.Sunday),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 10, 5, DayOfWeek.Sunday));
            // The base offset is zero, so local winter time equals UTC.
            var zone = TimeZoneInfo.CreateCustomTimeZone("Test/Dst", TimeSpan.Zero, "Test", "Test", "Test DST", new[] { rule });
            // 31 March 2024 is the last Sunday of March, so the clock change falls inside this
            // hourly schedule.
            var schedule = new IntervalSchedule(TimeSpan.FromHours(1), new DateTime(2024, 3, 31, 0, 30, 0, DateTimeKind.Utc)) { TimeZoneInfo = zone };

            // After 00:45 local the next slot would be 01:30, which the clock skips; 02:30 local (01:30 UTC) follows.
            Assert.Equal(new DateTime(2024, 3, 31, 1, 30, 0), schedule.NextUtcTimeForAction(new DateTime(2024, 3, 31, 0, 45, 0, DateTimeKind.Utc)));
        }

        /// <summary>
        /// Execution history is keyed by task identifier, and a run counts only if it has
        /// OperationCompleted status and an end time.
        /// </summary>
        private static bool Completed(TaskSchedules schedules)
            => schedules.GetTaskExecutionHistory().TryGetValue("T1", out var runs)
               && runs.Any(run => run.Status == TaskExecuteOperationStatus.OperationCompleted && run.EndUtcTime.HasValue);
    }
}
