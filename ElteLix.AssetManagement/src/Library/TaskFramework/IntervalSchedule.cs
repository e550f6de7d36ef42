/*
 * Fires every Interval minutes counted from StartTime, and both are kept to whole minutes.
 * Validate runs after construction, after deserialization and whenever Minutes is set. It rejects
 * a negative interval, an interval with a seconds part, and a StartTime that falls in a local
 * daylight-saving gap, then drops StartTime's seconds. A zero interval means the schedule is never
 * due and has no next time.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// The IntervalSchedule can be used to schedule tasks that need to run every X minutes. First there is a StartTime property that defines
    /// the first execution of the task. Then, there is an Interval property that defines the interval between executions in minutes.
    /// StartTime can't be changed after the object is constructed.
    /// </summary>
    [DataContract(Namespace = @"http://schemas.evritro.example/ElteLix/TaskFramework")]
    public class IntervalSchedule : Schedule                                                        // NU0001
    {
        #region Public Properties
        [DataMember(IsRequired = true)]
        public TimeSpan Interval { get; private set; }
        [DataMember(IsRequired = false)]
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// The interval in whole minutes.
        /// </summary>
        public Int32 Minutes
        {
            // Whole minutes of Interval; the setter replaces Interval and revalidates.
            get { return (Int32)Interval.TotalMinutes; }
            set { Interval = TimeSpan.FromMinutes(value); Validate(); }
        }
        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// A zero interval, so the schedule stays inactive until Minutes is set.
        /// </summary>
        public IntervalSchedule()                                                               // NU0002
            : this(TimeSpan.Zero, DateTime.Now)
        { }

        /// <summary>
        /// The first run is one interval from now, expressed in local time.
        /// </summary>
        public IntervalSchedule(TimeSpan interval)                                              // NU0002 
            : this(interval, (DateTime.UtcNow + interval).ToLocalTime())
        { }

        public IntervalSchedule(TimeSpan interval, DateTime startTime)                          // NU0002
        {
            Interval = interval;
            StartTime = startTime;
            Validate();
        }
        #endregion Public Methods

        private static String FormValidationErrorMessage(TimeSpan interval)
        {
            return String.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.Strings.ErrorInvalidIntervalSchedule, interval);
        }

        #region Overrides
        protected override String GetScheduleDescriptionDerived()
        {
            return String.Format(System.Globalization.CultureInfo.CurrentCulture, 
                "Interval schedule defined to run every {0} minute(s) starting from '{1}'",
                Interval.TotalMinutes,
                StartTime.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
        }

        protected override void InitializeDefaultValues()
        {
            base.InitializeDefaultValues();

            Interval = TimeSpan.Zero;
            StartTime = DateTime.Now;
        }

        /// <summary>
        /// Deserialized values get the same checks and seconds truncation as constructed ones.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext streamingContext)
        {
            Validate();
        }

        protected override Boolean TimeForActionLocal(DateTime dateTime)
        {
            if (Interval == TimeSpan.Zero)
                return false;

            // StartTime is converted into the schedule's zone so both sides of each comparison use
            // the same clock.
            DateTime localStartTime = TimeZoneInfo.ConvertTime(StartTime, TimeZoneInfo);

            if (dateTime < localStartTime)
                return false;

            TimeSpan span = dateTime - localStartTime;
            // Due when the whole minutes elapsed since the start are a multiple of the interval.
            // Example with start 10:00 and interval 15: 10:45:30 is 45 minutes, remainder 0, so it
            // is due; 10:50 is not.
            return (Int32)span.TotalMinutes % (Int32)Interval.TotalMinutes == 0;
        }

        protected override DateTime NextUtcTimeForActionLocal(DateTime dateTime)
        {
            if (Interval == TimeSpan.Zero)
                return DateTime.MaxValue;

            DateTime localStartTime = TimeZoneInfo.ConvertTime(StartTime, TimeZoneInfo);

            // Before the start, the start itself is the next run.
            if (dateTime < localStartTime)
                return TimeZoneInfo.ConvertTimeToUtc(localStartTime, TimeZoneInfo);

            var deltaMinutes = (Int32)(dateTime - localStartTime).TotalMinutes;
            // Example with start 10:00 and interval 15 at 10:47: 47 elapsed, remainder 2, so
            // 47+15-2 = 60 minutes gives 11:00. At exactly 10:45 the answer is also 11:00,
            // strictly after the input.
            DateTime nextLocalTime = localStartTime.AddMinutes(deltaMinutes + Interval.TotalMinutes - deltaMinutes % (Int32)Interval.TotalMinutes);
            // Runs that land in a daylight-saving gap are skipped one whole interval at a time.
            while (TimeZoneInfo.IsInvalidTime(nextLocalTime))
                nextLocalTime = nextLocalTime.AddMinutes(Interval.TotalMinutes);
            return TimeZoneInfo.ConvertTimeToUtc(nextLocalTime, TimeZoneInfo);
        }

        private void Validate()                                                                 // NU0004
        {
            if (Interval < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("interval", Interval, FormValidationErrorMessage(Interval));
            }
            else if (Interval.Seconds != 0)
            {
                throw new ArgumentException(FormValidationErrorMessage(Interval), "interval");
            }

            // This check uses the machine's local zone, not the schedule's TimeZoneInfo.
            if (TimeZoneInfo.Local.IsInvalidTime(StartTime))
            {
                throw new ArgumentException("Invalid StartTime in IntervalSchedule", "startTime");
            }

            // Seconds are dropped so the minute arithmetic above stays aligned; Kind is kept.
            StartTime = new DateTime(
                StartTime.Year, 
                StartTime.Month,
                StartTime.Day,
                StartTime.Hour,
                StartTime.Minute,
                0,
                StartTime.Kind);
        }
        #endregion Overrides
    }
}
