using System;
using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// This is the base type for schedules.  There are currently two schedule types available.
    /// 
    /// A Cron schedule represents the string schedule with five parameters.  These parameters are:
    /// 
    ///     minute hour dayOfMonth month dayOfWeek
    /// 
    /// Where minute can be a value from 0 through 59 and hour can be a value from 0 through 23.  The dayOfMonth can 
    /// be a value from 1 through 31, month from 1 through 12 and dayOfWeek from 0 through 6.
    /// For every integer value in this schedule, it's possible to use dash (-), comma (,), star (*) or slash (/) for a
    /// prefered task schedule.  An invalid expression would be:
    /// 
    ///     70 24 32 13 -1          (where 70 is greater than 59, 24 is greater than 23, 32 is greater than 31, 13 is > 12 and -1 is a negative number).
    /// 
    /// The interval schedule is an integer that represents a number of minutes between task execution after a start date time.
    /// </summary>
    [DataContract(Namespace = @"http://schemas.evritro.example/ElteLix/TaskFramework")]
    [KnownType(typeof(CronSchedule))]
    [KnownType(typeof(IntervalSchedule))]
    public class Schedule : BaseDataContract                                                        // NU0001
    {
        #region Public Properties
        [DataMember(IsRequired = true)]
        public Boolean Enabled { get; set; }
        [DataMember(IsRequired = false)]
        public String TimeZone
        {
            get { return TimeZoneInfo.Id; }
            set
            {
                // The zone is reset to local first, so a null, empty, unknown or invalid id always
                // leaves the local zone in place; only the not-found and invalid-zone exceptions
                // are caught and logged.
                TimeZoneInfo = TimeZoneInfo.Local;
                try
                {
                    if (!String.IsNullOrEmpty(value))
                        TimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(value);
                }
                catch (TimeZoneNotFoundException ex)
                {
                    Logging.Logger.LogError(ex, "[Schedule] (TimeZone) Time Zone '{0}' not found, using local '{1}'.", value, TimeZoneInfo.Id);
                }
                catch (InvalidTimeZoneException ex)
                {
                    Logging.Logger.LogError(ex, "[Schedule] (TimeZone) Time Zone '{0}' Invalid, using local '{1}'.", value, TimeZoneInfo.Id);
                }
            }
        }
        /// <summary>
        /// This is not a data member; only the zone id travels, through TimeZone.
        /// </summary>
        public TimeZoneInfo TimeZoneInfo { get; set;  }
        #endregion Public Properties

        #region Public Methods
        public Schedule()
            : base()
        { }

        public Schedule(Boolean enabled)
            : base()
        {
            Enabled = enabled;
        }

        public Schedule(String timeZone)
            : base()
        {
            TimeZone = timeZone;
        }

        public Schedule(Boolean enabled, String timeZone)
            : base()
        {
            Enabled = enabled;
            TimeZone = timeZone;
        }

        public String GetScheduleDescription()
        {
            return String.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} [Enabled = {1}, TimeZone = '{2}'].",
                GetScheduleDescriptionDerived(), Enabled, TimeZoneInfo.Id);
        }
        #endregion Public Methods

        #region Protected Methods
        protected virtual String GetScheduleDescriptionDerived()
        {
            return String.Empty;
        }

        #endregion Protected Methods

        #region Overrides
        protected override void InitializeDefaultValues()
        {
            Enabled = true;
            TimeZoneInfo = TimeZoneInfo.Local;
        }

        public Boolean TimeForAction(DateTime utcDateTime)
        {
            // Callers pass UTC; derived schedules work in schedule-local time, and their next-time
            // results come back in UTC.
            return TimeForActionLocal(TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, TimeZoneInfo));
        }

        /// <summary>
        /// Returns whether the action is due at the given local time. Derived schedules override this.
        /// </summary>
        protected virtual Boolean TimeForActionLocal(DateTime dateTime)
        {
            return false;
        }

        public DateTime NextUtcTimeForAction(DateTime utcDateTime)
        {
            return NextUtcTimeForActionLocal(TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, TimeZoneInfo));
        }

        protected virtual DateTime NextUtcTimeForActionLocal(DateTime dateTime)
        {
            return System.DateTime.MaxValue;
        }
        #endregion Overrides
    }
}
