/*
 * Parses a five-field cron expression (minute, hour, day of month, month, day of week) into sorted
 * lists of allowed values, then answers two questions for the base Schedule: does a given local
 * time match, and when is the next matching time, returned in UTC. Setting Expression is the only
 * path that fills the lists, so the constructor, data-contract deserialization and the implicit
 * string conversion all go through Parse. An empty list means the field is unrestricted. The
 * next-time search steps minutes, then hours, and falls back to a day-by-day scan when the day,
 * the month or a daylight-saving gap rules out the candidate.
 */
using ElteLix.AssetManagement.Library.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// Class that describes a cron schedule.
    /// </summary>
    [DataContract(Namespace = @"http://schemas.evritro.example/ElteLix/TaskFramework")]
    public class CronSchedule : Schedule                                                                // NU0001
    {
        #region Private Fields
        /// <summary>
        /// The raw expression as last assigned; the lists below are rebuilt from it by Parse.
        /// </summary>
        private String expression;
        /// <summary>
        /// Each list holds distinct values sorted ascending, within its field's bounds (0-59 here);
        /// an empty list came from a bare "*" and means every value.
        /// </summary>
        private List<Int32> minutes;
        private List<Int32> hours;
        private List<Int32> daysOfMonth;
        private List<Int32> months;
        private List<Int32> daysOfWeek;
        #endregion Private Fields

        #region Public Properties
        [DataMember(IsRequired = true)]
        public String Expression
        {
            get { return expression; }
            set
            {
                // The field is assigned before parsing because Parse's error messages read
                // Expression back.
                expression = value;
                Parse(expression);
            }
        }
        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Parse errors (fewer than five fields, no matching section, a value out of range) are
        /// logged and rethrown, so no instance is returned for a bad expression.
        /// </summary>
        public CronSchedule(String expression)
        {
            try
            {
                Expression = expression;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[CronSchedule] (CronSchedule) Failed to parse Cron expression.");
                throw;
            }
        }
        #endregion Public Methods

        #region Overrides
        protected override String GetScheduleDescriptionDerived()
        {
            return String.Format(System.Globalization.CultureInfo.CurrentCulture, "Cron schedule defined as '{0}'", expression);
        }

        /// <summary>
        /// Each restricted field must contain the matching part of the local time. Seconds are
        /// ignored, so every second of a matching minute counts. Days follow ContainsDay's
        /// either-or rule when both day fields are restricted.
        /// </summary>
        protected override Boolean TimeForActionLocal(DateTime dateTime)
        {
            if (minutes.Count > 0 && !minutes.Contains(dateTime.Minute))
                return false;

            if (hours.Count > 0 && !hours.Contains(dateTime.Hour))
                return false;

            if (!ContainsMonth(dateTime))
                return false;

            if (!ContainsDay(dateTime))
                return false;

            return true;
        }

        protected override DateTime NextUtcTimeForActionLocal(DateTime dateTime)
        {
            // A day-of-month list that no listed month can hold, such as day 30 with month 2, can
            // never match, so no next time is reported.
            if (!HasValidDayMonthSchedule())
                return DateTime.MaxValue;

            // The search starts one minute after the input with seconds dropped, so a time that
            // matches right now is not returned again.
            DateTime result = dateTime.AddMinutes(1.0);
            result = new DateTime(result.Year, result.Month, result.Day, result.Hour, result.Minute, 0, dateTime.Kind);

            // Example with minutes 0,30 and hour 9 at 09:40: the candidate 09:41 moves 19 minutes
            // to 10:00, then GetDeltaHours adds 23 hours to reach 09:00 next day.
            Int32 deltaMinutes = GetDeltaMinutes(result);
            if (deltaMinutes > 0)
                result = result.AddMinutes(deltaMinutes);

            Int32 deltaHours = GetDeltaHours(result);
            if (deltaHours > 0)
            {
                result = result.AddHours(deltaHours);
                // After an hour jump the minute restarts at the smallest allowed minute, since the
                // earlier minute step was aimed at the old hour.
                result = new DateTime(result.Year, result.Month, result.Day, result.Hour, Defined1stMinute, 0, dateTime.Kind);
            }

            // Hour and minute stepping never checks day or month, and a local time skipped by a
            // daylight-saving change cannot be converted. A skipped time on an allowed day moves
            // on to the next slot of that day; otherwise the search falls back to a day-by-day
            // search.
            if (TimeZoneInfo.IsInvalidTime(result) && ContainsDay(result) && ContainsMonth(result))
                return NextUtcTimeForActionLocal(result);

            if (TimeZoneInfo.IsInvalidTime(result) || !ContainsDay(result) || !ContainsMonth(result))
            {
                // This second attempt failed - brute force is worthy
                result = GetNextDefinedDayDateTimeByBruteForce(result);
                // The scan returns a day; the first allowed hour and minute are applied to it.
                result = new DateTime(result.Year, result.Month, result.Day, Defined1stHour, Defined1stMinute, 0, dateTime.Kind);
            }

            // The candidate is local to the schedule's time zone and is converted to UTC for the
            // caller.
            return TimeZoneInfo.ConvertTimeToUtc(result, TimeZoneInfo);
        }

        /// <summary>
        /// Parse sorts the lists, so index 0 is the smallest allowed value; an unrestricted field
        /// starts at 0.
        /// </summary>
        private Int32 Defined1stMinute
        {
            get { return minutes.Count > 0 ? minutes[0] : 0; }                                          // NU0005
        }

        private Int32 Defined1stHour
        {
            get { return hours.Count > 0 ? hours[0] : 0; }                                              // NU0005
        }

        private Int32 Defined1stDayOfMonth
        {
            get { return daysOfMonth.Count > 0 ? daysOfMonth[0] : 1; }                                  // NU0005
        }

        /// <summary>
        /// True when some calendar date can satisfy the day-of-month list. Any of the following
        /// settles it at once: a weekday list (matching is either-or), no day list, a largest day
        /// below 29 (every month has it), or no month list. Otherwise the query pairs years from
        /// 2011 onward with the listed months and looks for a listed day that exists in one of
        /// them.
        /// </summary>
        private Boolean HasValidDayMonthSchedule()
        {
            var dayCount = daysOfMonth.Count;
            var hasValidDayMonthSchedule = daysOfWeek.Count > 0
                                                 || dayCount == 0
                                                 || daysOfMonth[dayCount - 1] < 29
                                                 || months.Count == 0 && daysOfMonth.Any(d => d < 32);     // B0007

            return hasValidDayMonthSchedule
                            ? true
                            : (from month in Enumerable.Range(2011, 2012).SelectMany(year => months, (year, month) => new { year, month })
                               from day in Enumerable.Range(1, DateTime.DaysInMonth(month.year, month.month))
                               join d1 in daysOfMonth on day equals d1   
                               select new DateTime(month.year, month.month, day)).Any();
        }

        /// <summary>
        /// With both day-of-month and day-of-week restricted, a date matches if it is in either
        /// list; with only one restricted, that one decides. DayOfWeek casts Sunday to 0 and
        /// Saturday to 6, matching the 0-6 range Parse accepts.
        /// </summary>
        private Boolean ContainsDay(DateTime dateTime)
        {
            if (daysOfMonth.Count > 0 && daysOfWeek.Count > 0)
            {
                if (daysOfMonth.Contains(dateTime.Day) || daysOfWeek.Contains((Int32)dateTime.DayOfWeek))
                    return true;

                return false;
            }

            if (daysOfMonth.Count > 0 && !daysOfMonth.Contains(dateTime.Day))
                return false;

            if (daysOfWeek.Count > 0 && !daysOfWeek.Contains((Int32)dateTime.DayOfWeek))
                return false;

            return true;
        }

        private Boolean ContainsMonth(DateTime dateTime)
        {
            return months.Count == 0 || months.Contains(dateTime.Month);
        }

        /// <summary>
        /// Walks every date from January of the input's year: 2 years when all months are allowed,
        /// 5 when months are restricted, and only through the allowed months. It returns the first
        /// date whose first-hour-and-minute time is later than the input, whose day matches, and
        /// which exists in the zone. First throws InvalidOperationException if nothing in that
        /// window qualifies.
        /// </summary>
        private DateTime GetNextDefinedDayDateTimeByBruteForce(DateTime dateTime)
        {
            var enumYears = Enumerable.Range(dateTime.Year, months.Count == 0 ? 2 : 5);
            var enumMonths = months.Count > 0 ? months : Enumerable.Range(1, 12);

            return (from year in enumYears
                    from month in enumMonths
                    from day in Enumerable.Range(1, DateTime.DaysInMonth(year, month))
                    orderby year, month, day ascending
                    select new DateTime(year, month, day, Defined1stHour, Defined1stMinute, 0, dateTime.Kind))     // B0007
                            .Where(d => d > dateTime && ContainsDay(d) && !TimeZoneInfo.IsInvalidTime(d))
                            .First();
        }

        /// <summary>
        /// Returns 0 when the hour is allowed, otherwise the gap to the next larger allowed hour.
        /// Past the last one, it counts the hours to the first allowed hour of the next day.
        /// Example with hours 9,17 at 20: BinarySearch yields the complement of 2, beyond the list,
        /// so the loop counts 13 hours to 09. BinarySearch needs the sorted list.
        /// </summary>
        private Int32 GetDeltaHours(DateTime dateTime)
        {
            Int32 deltaHours = 0;

            if (hours.Count > 0)
            {
                Int32 hour = dateTime.Hour;
                Int32 index = hours.BinarySearch(hour);

                if (index < 0)
                {
                    index = ~index;
                    if (index < hours.Count)
                    {
                        deltaHours = hours[index] - hour;
                    }
                    else
                    {
                        DateTime result = dateTime;
                        while (result.Hour != hours[0])
                        {
                            result = result.AddHours(1.0);
                            deltaHours++;
                        }
                    }
                }
            }

            return deltaHours;
        }

        /// <summary>
        /// Works like GetDeltaHours but for minutes; wrapping past the last allowed minute rolls
        /// into the next hour, which the hour step then checks. Example with minutes 15,45 at :20:
        /// complement index 1 gives 25 minutes.
        /// </summary>
        private Int32 GetDeltaMinutes(DateTime dateTime)
        {
            Int32 deltaMinutes = 0;
            Int32 minutesCount = minutes.Count;

            if (minutesCount > 0)
            {
                Int32 minute = dateTime.Minute;
                Int32 index = minutes.BinarySearch(minute);

                if (index < 0)
                {
                    index = ~index;

                    if (index < minutesCount)
                    {
                        deltaMinutes = minutes[index] - minute;
                    }
                    else
                    {
                        DateTime result = dateTime;
                        while (result.Minute != minutes[0])
                        {
                            result = result.AddMinutes(1.0);
                            deltaMinutes++;
                        }
                    }
                }
            }

            return deltaMinutes;
        }

        private void Parse(String expression)
        {
            // Fields are split on spaces and tabs with empty entries dropped; any fields past the
            // fifth are ignored.
            String[] fields = expression.Split(new Char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 5)
            {
                throw new ArgumentException(String.Format("Cron schedule '{0}' is not valid.", expression));
            }

            minutes = Parse(fields[0], 0, 59);                                                      // 0-59
            hours = Parse(fields[1], 0, 23);                                                        // 0-23
            daysOfMonth = Parse(fields[2], 1, 31);                                                  // 1-31
            months = Parse(fields[3], 1, 12);                                                       // 1-12
            daysOfWeek = Parse(fields[4], 0, 6);                                                    // 0-6
        }

        private List<Int32> Parse(String cronSection, Int32 startingAt, Int32 finishingAt, Func<String, Int32> convert = null)
        {
            #region subsection
            List<Int32> results = new List<Int32>();
            Regex rxSubSection = new Regex(@"^((?<unrestricted>\*)|(?<X>[0-9]{1,2})(?:(?:-)(?<Y>[0-9]{1,2}))?)(?:(?:/)(?<step>[0-9]{1,2}))?");
            Boolean matched = false;
            String[] cronSections = cronSection.Split(new Char[] { ',' });
            foreach (var section in cronSections)
            {
                var matchCollection = rxSubSection.Matches(section);
                // A part that fails the pattern adds nothing; the method throws only when no part
                // matches at all.
                if (matchCollection.Count == 1)
                {
                    matched = true;
                    var start = startingAt;
                    var end = -1;
                    var step = -1;
                    var failure = false;

                    var captures = matchCollection[0].Groups["step"];
                    if (captures != null && !String.IsNullOrEmpty(captures.Value))
                        step = Convert.ToInt32(captures.Value);

                    captures = matchCollection[0].Groups["unrestricted"];
                    if (captures.Value != null && !String.IsNullOrEmpty(captures.Value))
                        failure = true;
                    else
                    {
                        captures = matchCollection[0].Groups["X"];
                        if (captures.Value != null && !String.IsNullOrEmpty(captures.Value))
                        {
                            if (convert != null)
                            {
                                start = convert(captures.Value);
                            }
                            else
                            {
                                start = Convert.ToInt32(captures.Value);
                            }
                            captures = matchCollection[0].Groups["Y"];
                            if (captures.Value != null && !String.IsNullOrEmpty(captures.Value))
                            {
                                if (convert != null)
                                {
                                    end = convert(captures.Value);
                                }
                                else
                                {
                                    end = Convert.ToInt32(captures.Value);
                                }
                            }
                        }
                    }

                    if (failure && step == -1)
                    {
                        results.Clear();
                        break;
                    }

                    // A single value with no step becomes a one-element range.
                    if (end == -1 && step == -1)
                    {
                        end = start;
                    }

                    if (end == -1 && step != -1)
                    {
                        end = finishingAt;
                    }

                    // An absent step or a step of 0 becomes 1, so the loop always advances.
                    if (step < 1)
                        step = 1;

                    // Any generated value outside the field's bounds throws, as with "50-70" for
                    // minutes; a range whose end is below its start, such as "10-5", adds nothing.
                    for (Int32 i = start; i <= end; i += step)
                    {
                        if (i >= startingAt && i <= finishingAt)
                            results.Add(i);
                        else
                            throw new ArgumentOutOfRangeException("cronSection", cronSection, String.Format("Cron expression '{0}' contains the out-of-range section '{1}'. Value must be between {2} and {3}.", Expression, cronSection, startingAt, finishingAt));
                    }
                }
            }

            if (!matched)
            {
                throw new ArgumentException(String.Format("Cron expression '{0}' contains the invalid section '{1}'.", Expression, cronSection));
            }

            // create a unique sorted list of results
            results.Sort();
            return new List<Int32>(results.Distinct());                                            // NU0007
            #endregion subsection
        }

        private static String ListToString(List<Int32> list)
        {
            // Joins the values with commas; an unrestricted field prints as nothing.
            return String.Join(",", list.ConvertAll(i => i.ToString()).ToArray());
        }

        public override String ToString()
        {
            return String.Format("[CronTaskSchedule] =>\n\tminutes [{0}]\n\thours [{1}]\n\tDay of Month [{2}]\n\tmonths [{3}]\n\tDay of Week [{4}]",
                ListToString(minutes), ListToString(hours), ListToString(daysOfMonth), ListToString(months), ListToString(daysOfWeek));
        }    

        /// <summary>
        /// Implicit conversion of a string to a CronSchedule.
        /// </summary>
        public static implicit operator CronSchedule(String expression)
        {
            // Throws on an invalid expression, as the constructor does.
            return new CronSchedule(expression);
        }

        /// <summary>
        /// String conversion from cron schedule.
        /// </summary>
        public static implicit operator String(CronSchedule cronSchedule)
        {
            return cronSchedule.Expression;
        }
        #endregion Overrides
    }
}
