using System;
using System.Threading;
using ElteLix.PrintAgent;
using Xunit;

namespace JobProcessor.Tests
{
    /// <summary>
    /// The agent's own timer-driven tasks (ScheduledTask): when a scheduled task first runs.
    /// </summary>
    public class ScheduledTaskTests : AgentTest
    {
        [Fact]
        public void ARunWindowThatCrossesMidnightRunsTheTaskAtOnceInsideIt()
        {
            // a window that holds the current time and crosses midnight: start later than end
            bool morning = DateTime.Now.TimeOfDay < TimeSpan.FromHours(12);
            var start = TimeSpan.FromHours(morning ? 13 : 11);
            var end = TimeSpan.FromHours(morning ? 12 : 10);
            var ran = new ManualResetEvent(false);   // left open: a run already started may still set it
            using (var task = new ScheduledTask("TestCrossMidnightTask", _ => ran.Set(), start, end, TimeSpan.FromDays(1)))
            {
                task.Schedule();
                Assert.True(ran.WaitOne(5000));
            }
        }

        [Fact]
        public void AFixedStartTimeTaskIsRescheduledOnceItsPeriodHasPassedSinceTheStart()
        {
            // start equals end (midnight) and a period of a second that has passed many times today
            var ran = new ManualResetEvent(false);   // left open: a run already started may still set it
            using (var task = new ScheduledTask("TestFixedStartTask", _ => ran.Set(), TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(1)))
            {
                task.Schedule();
                Assert.True(task.Scheduled);
                Assert.True(ran.WaitOne(5000));
            }
        }

        [Fact]
        public void ARunOutsideTheWindowWaitsForTheWindowsNextStart()
        {
            // a window two hours ahead; the forced run stands for a period that ran past the window's end
            int hour = DateTime.Now.Hour;
            var ran = new ManualResetEvent(false);
            using (var task = new ScheduledTask("TestOutsideWindowTask", _ => ran.Set(), TimeSpan.FromHours((hour + 2) % 24), TimeSpan.FromHours((hour + 3) % 24), TimeSpan.FromHours(1)))
            {
                task.Schedule();
                task.ForceRunNow();
                Assert.False(ran.WaitOne(2000));
                Assert.True(task.Scheduled);
            }
        }
    }
}
