/*
 * Round-trips agent data through Utility. A task list is saved encrypted to a file named from a
 * UTC timestamp, loaded back and turned into TaskFramework schedules, and its configuration is
 * serialized inside a TaskAction. A second test covers plain versus encrypted files, appending
 * devices to one dump file, and dumps that land in the Diagnostics folder. The constructor
 * receives the shared TestEnvironment, so all files go under its application data folder.
 */
using System;
using System.IO;
using System.Linq;
using ElteLix.AssetManagement.Library.Communications;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.Tasks;
using Xunit;
using Schedule = ElteLix.ManagedPrintServices.Client.Agent.Contracts.Tasks.Schedule;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Tests
{
    [Collection("agent")]
    public class TasksAndFilesTests
    {
        private readonly TestEnvironment environment;

        public TasksAndFilesTests(TestEnvironment environment)
        {
            this.environment = environment;
        }

        [Fact]
        public void EncryptedTaskListIsLoadedAndTurnedIntoTaskSchedules()
        {
            // Three schedule kinds are covered: a 30-minute interval, a daily calendar time, and a
            // disabled run-once task.
            var tasks = new Tasks
            {
                Discovery = new BaseTask<DiscoveryConfiguration>
                {
                    Schedule = new Schedule { Interval = new IntervalSchedule(TimeSpan.FromMinutes(30)) },
                    Configuration = new DiscoveryConfiguration { ScanRanges = new[] { "127.0.0.1-127.0.0.3" } },
                },
                HealthReport = new BaseTask { Schedule = new Schedule { Calendar = new CalendarSchedule { TimeOfDay = "22:05" } } },
                RemoteUninstall = new BaseTask { Schedule = new Schedule { Enabled = false, RunOnce = true } },
            };
            // Set after construction on the Settings object the configuration already holds.
            tasks.Discovery.Configuration.Settings.Snmp.Communities = new[] { "public", "private" };
            // The timestamp, down to milliseconds, is written into the file name, so
            // FromTaggedFilename can read it back from the path.
            string file = Path.Combine(this.environment.ApplicationDataPath, Utility.ToTaggedFilename(new DateTime(2026, 1, 2, 3, 4, 5, 6, DateTimeKind.Utc)) + ".tasks");

            Utility.SaveToFile(tasks, file, true);
            // The scan range text does not appear in the saved file, so the task list is not
            // stored readable.
            Assert.DoesNotContain("127.0.0.1", File.ReadAllText(file));
            var loaded = Utility.LoadFromFile<Tasks>(file, true);

            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, 6, DateTimeKind.Utc), Utility.FromTaggedFilename(file));
            // A name without a timestamp tag gives null, not an exception.
            Assert.Null(Utility.FromTaggedFilename("Devices.txt"));
            Assert.Equal(new[] { "127.0.0.1-127.0.0.3" }, loaded.Discovery.Configuration.ScanRanges);
            Assert.Equal(new[] { "public", "private" }, loaded.Discovery.Configuration.Settings.Snmp.Communities);
            // Equals compares schedule values, so the loaded copy matches the original instance.
            Assert.True(loaded.Discovery.Schedule.Equals(tasks.Discovery.Schedule));

            var interval = Assert.IsType<IntervalSchedule>(loaded.Discovery.Schedule.CreateTaskSchedule());
            Assert.Equal(TimeSpan.FromMinutes(30), interval.Interval);
            // Enabled was not set on the interval schedule, and the result is enabled.
            Assert.True(interval.Enabled);
            var daily = Assert.IsType<CronSchedule>(loaded.HealthReport.Schedule.CreateTaskSchedule());
            // TimeOfDay "22:05" becomes the cron expression minute 5, hour 22, every day of every
            // month.
            Assert.Equal("5 22 * * *", daily.Expression);
            // Enabled = false is carried into the created schedule.
            Assert.False(loaded.RemoteUninstall.Schedule.CreateTaskSchedule().Enabled);

            // The configuration travels inside a TaskFramework action as XML and comes back typed.
            var action = new TaskAction { Type = "Discovery", Identifier = "1", Configuration = loaded.Discovery.Configuration, LastModifiedTimeUtc = DateTime.UtcNow };
            // ToXml followed by FromXml gives a separate copy.
            var copy = BaseContract.FromXml<TaskAction>(action.ToXml());
            Assert.Equal(new[] { "127.0.0.1-127.0.0.3" }, Assert.IsType<DiscoveryConfiguration>(copy.Configuration).ScanRanges);
        }

        [Fact]
        public void FilesAreSavedAndLoadedWithAndWithoutEncryption()
        {
            string file = Path.Combine(this.environment.ApplicationDataPath, "plain.xml");
            Utility.SaveToFile(new Device { Identifier = "id-1", IPAddress = "10.0.0.1" }, file, false);
            Assert.Contains("10.0.0.1", File.ReadAllText(file));
            Assert.Equal("id-1", Utility.LoadFromFile<Device>(file, false).Identifier);
            // Loading a plain file with decryption requested throws.
            Assert.ThrowsAny<Exception>(() => Utility.LoadFromFile<Device>(file, true));

            string offline = Path.Combine(this.environment.ApplicationDataPath, "Offline", "Status.dat");
            Utility.DumpDevices(new[] { new Device { Identifier = "a" } }, offline, true, false);
            // The second dump goes to the same file, and reading back a, b, c shows that it
            // appends rather than replaces.
            Utility.DumpDevices(new[] { new Device { Identifier = "b" }, new Device { Identifier = "c" } }, offline, true, false);
            Assert.Equal(new[] { "a", "b", "c" }, Utility.GetDevicesFromFile(offline, true).Select(device => device.Identifier));

            // Given only a file name, the dump is written into the Diagnostics folder under the
            // application data path.
            Utility.DumpDevices(new[] { new Device { Identifier = "d" } }, "Devices_Test.txt");
            Assert.Equal("d", Utility.GetDevicesFromFile(Path.Combine(this.environment.ApplicationDataPath, "Diagnostics", "Devices_Test.txt"), false).Single().Identifier);
        }
    }
}
