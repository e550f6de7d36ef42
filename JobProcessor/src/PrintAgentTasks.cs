/*
 * Binds periodic agent tasks to the scheduler. The ScheduledTask(Type) constructor creates the
 * task, uses its Period as the repeat interval, and wraps Run in a thread delegate that logs
 * failures and then waits WaitAfterTaskHandlerToReset. Enabled turns scheduling on or off. The
 * concrete tasks forward to upload, offline posting, health reporting and update routines, every 1
 * minute up to every 4 hours.
 */
using System;
using System.Threading;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// A periodic job of the agent, run by ScheduledTask(Type): the first run starts when the task is
    /// enabled, then one every Period.
    /// </summary>
    public abstract class PrintAgentTask
    {
        public abstract TimeSpan Period { get; }

        public abstract void Run();
    }

    public partial class ScheduledTask
    {
        /// <summary>
        /// The task type is created twice, once to read Period for the chained constructor and once
        /// for the instance that runs, so it needs a public parameterless constructor.
        /// </summary>
        public ScheduledTask(Type taskType)
            : this(taskType.Name, null, TimeSpan.Zero, TimeSpan.FromDays(1), ((PrintAgentTask)Activator.CreateInstance(taskType)).Period)
        {
            var task = (PrintAgentTask)Activator.CreateInstance(taskType);
            threadStart = state =>
            {
                try
                {
                    // An exception from Run is logged, not rethrown, so the wait below still
                    // happens after a failed run.
                    task.Run();
                }
                catch (Exception e)
                {
                    Logging.Logger.LogError(e, "[ScheduledTask] {0} failed", TaskName);
                }
                Thread.Sleep(WaitAfterTaskHandlerToReset);
            };
        }

        public bool Enabled
        {
            get { return Scheduled; }
            set { if (value) Schedule(); else Unschedule(); }
        }

        /// <summary>
        /// Milliseconds the task thread waits after the handler before the run counts as finished.
        /// </summary>
        public int WaitAfterTaskHandlerToReset { get; set; }
    }

    internal sealed class ServiceHealthReportingTask : PrintAgentTask
    {
        public override TimeSpan Period => TimeSpan.FromHours(1);

        public override void Run() => AgentStatus.AgentStatus.ReportAgent();
    }

    internal sealed class AgentUpdateTask : PrintAgentTask
    {
        public override TimeSpan Period => TimeSpan.FromHours(4);

        public override void Run() => AgentStatus.AgentStatus.ProcessAgentUpdates();
    }

    internal sealed class OfflineJobPostingTask : PrintAgentTask
    {
        public override TimeSpan Period => TimeSpan.FromMinutes(5);

        public override void Run() => JobPosting.PostOfflineJobs();
    }

    internal sealed class AutomaticFileUploadTask : PrintAgentTask
    {
        public override TimeSpan Period => TimeSpan.FromMinutes(1);

        public override void Run()
        {
            // Both pumps run in this order each minute; if the first throws, the second is skipped
            // for that run.
            AutomaticHrFileUpload.Pump();
            JobUploadProcessing.Pump();
        }
    }
}
