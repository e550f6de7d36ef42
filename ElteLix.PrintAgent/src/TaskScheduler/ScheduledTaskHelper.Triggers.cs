// The half of the partial class ScheduledTaskHelper that holds the triggers Schedule sets.
using System;
using Microsoft.Win32.TaskScheduler;

namespace ElteLix.PrintAgent.TaskScheduler
{
    public abstract partial class ScheduledTaskHelper
    {
        // every hour between startTime and endTime (all day when they are equal)
        private static void SetHourlySchedule(TaskDefinition td, TimeSpan startTime, TimeSpan endTime)
        {
            var window = endTime > startTime ? endTime - startTime : TimeSpan.FromDays(1);
            var trigger = new DailyTrigger { StartBoundary = DateTime.Today + startTime };
            trigger.Repetition.Interval = TimeSpan.FromHours(1);
            trigger.Repetition.Duration = window;
            td.Triggers.Add(trigger);
        }

        private static void SetDailySchedule(TaskDefinition td, TimeSpan startTime)
        {
            td.Triggers.Add(new DailyTrigger { StartBoundary = DateTime.Today + startTime });
        }

        // runDay: 0 = Sunday … 6 = Saturday
        private static void SetWeeklySchedule(TaskDefinition td, TimeSpan startTime, int runDay)
        {
            td.Triggers.Add(new WeeklyTrigger((DaysOfTheWeek)(1 << (runDay % 7))) { StartBoundary = DateTime.Today + startTime });
        }

        // runDay: day of the month, 1 … 31
        private static void SetMonthlySchedule(TaskDefinition td, TimeSpan startTime, int runDay)
        {
            td.Triggers.Add(new MonthlyTrigger(Math.Max(1, Math.Min(31, runDay))) { StartBoundary = DateTime.Today + startTime });
        }
    }
}
