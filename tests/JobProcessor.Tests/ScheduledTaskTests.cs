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
    }
}
