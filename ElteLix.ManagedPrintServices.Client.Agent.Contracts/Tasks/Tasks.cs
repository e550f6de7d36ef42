/*
 * Data contracts for the task list the server returns through GetTasks: one optional entry per
 * task kind, each with a Schedule and, for configurable kinds, a typed task action configuration.
 * Schedule builds the TaskFramework schedule that runs a task, trying Interval first, then
 * Calendar, then a plain schedule. Schedules compare by value over Enabled, RunOnce, the calendar
 * text and the interval.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts.Tasks
{
    /// <summary>
    /// The task list the server gives an agent; a task left null is not run.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class Tasks
    {
        /// <summary>
        /// ConfigurationPolling, HealthReport, OfflinePosting, RemoteLogTransfer and
        /// RemoteUninstall are plain BaseTask: a Schedule and no configuration.
        /// </summary>
        [DataMember] public BaseTask ConfigurationPolling { get; set; }
        [DataMember] public BaseTask HealthReport { get; set; }
        [DataMember] public BaseTask OfflinePosting { get; set; }
        /// <summary>
        /// A generic task's contract name is "{0}Task" with the configuration's contract name
        /// filled in, so this one is serialized as DiscoveryConfigurationTask.
        /// </summary>
        [DataMember] public BaseTask<DiscoveryConfiguration> Discovery { get; set; }
        [DataMember] public BaseTask<StatusConfiguration> Status { get; set; }
        [DataMember] public BaseTask<SuppliesConfiguration> Supplies { get; set; }
        [DataMember] public BaseTask<UsageConfiguration> Usage { get; set; }
        [DataMember] public BaseTask<RemoteDeviceWalkConfiguration> RemoteDeviceWalk { get; set; }
        [DataMember] public BaseTask RemoteLogTransfer { get; set; }
        [DataMember] public BaseTask<RemoteDiagnosticsControlConfiguration> RemoteDiagnosticsControl { get; set; }
        [DataMember] public BaseTask RemoteUninstall { get; set; }
    }

    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class BaseTask
    {
        [DataMember]
        public Schedule Schedule { get; set; }
    }

    /// <summary>
    /// A task with its task action configuration.
    /// </summary>
    [DataContract(Name = "{0}Task", Namespace = AgentDataContract.Namespace)]
    public class BaseTask<T> : BaseTask where T : class
    {
        [DataMember]
        public T Configuration { get; set; }
    }

    /// <summary>
    /// When a task runs: every <see cref="Interval"/>, or daily at <see cref="Calendar"/>'s time of day.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class Schedule : IEquatable<Schedule>
    {
        [DataMember]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// The task is meant to run once (it is not re-queued when a run overruns).
        /// </summary>
        [DataMember]
        public bool RunOnce { get; set; }

        [DataMember]
        public CalendarSchedule Calendar { get; set; }

        [DataMember]
        public IntervalSchedule Interval { get; set; }

        /// <summary>
        /// Makes the TaskFramework schedule that runs the task.
        /// </summary>
        public AssetManagement.Library.TaskFramework.Schedule CreateTaskSchedule()
        {
            AssetManagement.Library.TaskFramework.Schedule schedule;
            // Interval wins when both Interval and Calendar are set, and Calendar is then ignored.
            if (this.Interval != null)
            {
                schedule = new IntervalSchedule(this.Interval.Interval, this.Interval.StartTime);
            }
            else if (this.Calendar != null)
            {
                // Text that does not match h:mm makes ParseExact throw a FormatException, and a
                // null TimeOfDay throws ArgumentNullException; either one escapes
                // CreateTaskSchedule.
                TimeSpan timeOfDay = this.Calendar.GetTimeOfDay();
                // Cron fields are minute, then hour, then every day: a TimeOfDay of "7:30" gives
                // "30 7 * * *".
                schedule = new CronSchedule(string.Format(CultureInfo.InvariantCulture, "{0} {1} * * *", timeOfDay.Minutes, timeOfDay.Hours));
            }
            else
            {
                schedule = new AssetManagement.Library.TaskFramework.Schedule();
            }

            // Enabled is copied onto whichever schedule was built, but RunOnce is not carried
            // over.
            schedule.Enabled = this.Enabled;
            return schedule;
        }

        public bool Equals(Schedule other)
        {
            // Calendar times compare as raw text, so "7:30" and "07:30" differ. Intervals compare
            // only by their Interval value, so schedules with different start times still count as
            // equal.
            return other != null
                && this.Enabled == other.Enabled
                && this.RunOnce == other.RunOnce
                && string.Equals(this.Calendar?.TimeOfDay, other.Calendar?.TimeOfDay, StringComparison.Ordinal)
                && this.Interval?.Interval == other.Interval?.Interval;
        }

        public override bool Equals(object obj) => this.Equals(obj as Schedule);

        /// <summary>
        /// Leaves out RunOnce, which Equals checks, but equal schedules still hash alike.
        /// </summary>
        public override int GetHashCode() => this.Enabled.GetHashCode() ^ (this.Calendar?.TimeOfDay ?? "").GetHashCode() ^ (this.Interval?.Interval.GetHashCode() ?? 0);
    }

    /// <summary>
    /// A daily run at <see cref="TimeOfDay"/> ("HH:mm", local time).
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class CalendarSchedule
    {
        [DataMember]
        public string TimeOfDay { get; set; }

        internal TimeSpan GetTimeOfDay()
        {
            return TimeSpan.ParseExact(this.TimeOfDay, @"h\:mm", CultureInfo.InvariantCulture);
        }
    }
}
