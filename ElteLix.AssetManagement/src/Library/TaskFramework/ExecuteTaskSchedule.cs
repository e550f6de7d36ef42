/*
 * Keeps one lock over the running list, the per-task run records, the timer and the started flag.
 * Start creates a disarmed one-shot timer and then calls CheckSchedule, which starts the tasks due
 * in the current minute through Run and rearms the timer, waking at least once an hour. Run
 * refuses a second instance of a single-instance task, and otherwise adds the run to the running
 * list and removes it when the worker ends. Stop clears the flag and cancels the running tasks,
 * which end at their next cancellation check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// Runs the tasks of one schedule: a timer wakes at the next time any task is due, and each
    /// due task runs its actions, in order, on a worker thread through the handler that
    /// TaskActionExecutionFactory gives for the action's Type. Every start, end, cancel and error
    /// of a run is raised through OnTaskExecutionOperated with the run (CancelableTask) as Context
    /// and a TaskExecuteOperationStatus as Operation.
    /// </summary>
    internal class ExecuteTaskSchedule
    {
        /// <summary>
        /// Guards _running, _lastScheduledRun, _ranOnce, _timer and _started. Events are raised
        /// outside the lock, except for a refused run.
        /// </summary>
        private readonly object _locker = new object();
        private readonly List<CancelableTask> _running = new List<CancelableTask>();
        /// <summary>
        /// Maps a task identifier (null counts as empty) to the UTC minute in which it was last
        /// started by schedule, so a task starts once per due minute even if the timer fires twice
        /// in that minute.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastScheduledRun = new Dictionary<string, DateTime>();
        /// <summary>
        /// Holds the identifiers of RunOnce tasks already started by schedule. These tasks are
        /// never scheduled again, even after Stop and Start.
        /// </summary>
        private readonly HashSet<string> _ranOnce = new HashSet<string>();
        private Timer _timer;
        private bool _started;

        public ExecuteTaskSchedule(TaskSchedule taskSchedule)
        {
            ArgumentValidator.ValidateArgumentNotNull("taskSchedule", taskSchedule);
            TaskSchedule = taskSchedule;
        }

        public TaskSchedule TaskSchedule { get; private set; }

        public event EventHandler<OperationEventArgs> OnTaskExecutionOperated;

        /// <summary>
        /// Starts scheduling: tasks due in the current minute run now, the rest when due.
        /// </summary>
        public void Start()
        {
            lock (_locker)
            {
                if (_started)
                    return;
                _started = true;
                // The timer is created disarmed, with both times infinite. CheckSchedule arms it,
                // and only while _started is set.
                _timer = new Timer(state => CheckSchedule(), null, Timeout.Infinite, Timeout.Infinite);
            }
            // Called outside the lock, because CheckSchedule takes the lock itself. It runs the
            // tasks due in the current minute at once.
            CheckSchedule();
        }

        /// <summary>
        /// Runs a task now, whatever its schedule says.
        /// </summary>
        public CancelableTask Start(Task task)
        {
            ArgumentValidator.ValidateArgumentNotNull("task", task);
            // Bypasses TimeForAction and the once-per-minute record, but still obeys the
            // single-instance rule in Run.
            return Run(task);
        }

        /// <summary>
        /// Stops scheduling and cancels the runs in progress.
        /// </summary>
        public void Stop()
        {
            lock (_locker)
            {
                // Clearing the flag first makes any timer callback already in flight return
                // without running tasks.
                _started = false;
                _timer?.Dispose();
                _timer = null;
                // Cancellation is only a request: each run stops at its next check and then
                // removes itself from _running.
                _running.ForEach(running => running.Cancellation.Cancel());
            }
        }

        /// <summary>
        /// Cancels one run of a task; returns it, or null when no such run is in progress.
        /// </summary>
        public CancelableTask Stop(Task task, object instanceIdentifier)
        {
            CancelableTask cancelableTask;
            lock (_locker)
            {
                // The instance identifier is compared as text, ignoring case. By default it is the
                // run's UniqueID, which Run sets.
                cancelableTask = _running.FirstOrDefault(running => running.Task.Equals(task)
                    && string.Equals(Convert.ToString(running.InstanceIdentifier), Convert.ToString(instanceIdentifier), StringComparison.OrdinalIgnoreCase));
            }
            // The run is cancelled outside the lock. The method returns null when nothing matched.
            cancelableTask?.Cancellation.Cancel();
            return cancelableTask;
        }

        private void CheckSchedule()
        {
            var now = DateTime.UtcNow;
            // Truncated to the minute: 10:17:42 UTC gives 10:17:00, the key for the
            // once-per-minute check.
            var minute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
            var due = new List<Task>();
            lock (_locker)
            {
                if (!_started)
                    return;
                // Works on a snapshot, so the schedule can change while the tasks are checked.
                foreach (var task in TaskSchedule.ToList())
                {
                    var key = task.Identifier ?? string.Empty;
                    DateTime last;
                    // A task runs at most once per due minute; a RunOnce task once in all.
                    if (task.TimeForAction(now) && !(_lastScheduledRun.TryGetValue(key, out last) && last == minute) && !_ranOnce.Contains(key))
                    {
                        _lastScheduledRun[key] = minute;
                        if (task.ExecutionPolicy == TaskExecutionPolicy.RunOnce)
                            _ranOnce.Add(key);
                        due.Add(task);
                    }
                }
            }

            // Tasks are started outside the lock. Run only queues the work, so this loop does not
            // wait for any actions to finish.
            due.ForEach(task => Run(task));

            lock (_locker)
            {
                if (!_started || _timer == null)
                    return;
                // Searching from one second before the next minute skips the minute just handled:
                // after 10:17:00 the search starts at 10:17:59. Tasks without a Schedule and
                // finished RunOnce tasks are left out, and MinValue or MaxValue means there is no
                // next time.
                var next = TaskSchedule.ToList()
                    .Where(task => task.Schedule != null && !_ranOnce.Contains(task.Identifier ?? string.Empty))
                    .Select(task => task.NextUtcTimeForAction(minute.AddMinutes(1).AddSeconds(-1)))
                    .Where(time => time != DateTime.MinValue && time != DateTime.MaxValue)
                    .DefaultIfEmpty(DateTime.MaxValue)
                    .Min();
                // Wake at the next due time, and at least every hour so that added tasks are seen.
                var wait = next == DateTime.MaxValue ? TimeSpan.FromHours(1) : next - DateTime.UtcNow;
                // A floor of one second keeps a due time that has already passed from rearming at
                // zero: a next time of 10:18:00 at 10:17:59.6 gives 0.4 s, which is raised to 1 s.
                if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);
                if (wait > TimeSpan.FromHours(1)) wait = TimeSpan.FromHours(1);
                // The timer is one-shot, and each callback rearms it, so callbacks never overlap
                // through a period.
                _timer.Change(wait, Timeout.InfiniteTimeSpan);
            }
        }

        private CancelableTask Run(Task task)
        {
            var cancelableTask = new CancelableTask
            {
                Task = task,
                Cancellation = new CancellationTokenSource(),
                Status = System.Threading.Tasks.TaskStatus.WaitingToRun,
            };
            // Stop(task, instanceIdentifier) finds this run by this value.
            cancelableTask.InstanceIdentifier = cancelableTask.UniqueID;

            lock (_locker)
            {
                // Any policy other than MultipleInstances allows one run of a task at a time,
                // matched by Equals.
                var singleInstance = task.ExecutionPolicy != TaskExecutionPolicy.MultipleInstances;
                if (singleInstance && _running.Any(running => running.Task.Equals(task)))
                {
                    // The refused run is returned but never added to _running, and it gets no
                    // start or end event. Its single event is raised while the lock is held.
                    cancelableTask.CannotStartTask = true;
                    Logger.Log("[ExecuteTaskSchedule] (Run) Task '{0}' is already running; not started again.", task.Identifier);
                    Raise(cancelableTask, TaskExecuteOperationStatus.OperationErrorInstanceAlreadyRunning);
                    return cancelableTask;
                }
                _running.Add(cancelableTask);
            }

            // Raised before the worker is queued, so handlers see the start before any end event.
            Raise(cancelableTask, TaskExecuteOperationStatus.OperationStarted);
            cancelableTask.Status = System.Threading.Tasks.TaskStatus.Running;
            // LongRunning hints to the default scheduler that it should use a dedicated thread
            // rather than a pool thread.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                var status = TaskExecuteOperationStatus.OperationCompleted;
                try
                {
                    // Actions run one after another from a snapshot, and a cancel takes effect
                    // before the next action. Each handler also receives the token source.
                    foreach (var action in task.ToList())
                    {
                        cancelableTask.Cancellation.Token.ThrowIfCancellationRequested();
                        TaskActionExecutionFactory.Handler(action.Type).Execute(action.Configuration, cancelableTask.Cancellation);
                    }
                    // A cancel during the last action still marks the run Canceled, even though
                    // every action finished.
                    cancelableTask.Cancellation.Token.ThrowIfCancellationRequested();
                    cancelableTask.Status = System.Threading.Tasks.TaskStatus.RanToCompletion;
                }
                catch (OperationCanceledException)
                {
                    status = TaskExecuteOperationStatus.OperationCancelled;
                    cancelableTask.Status = System.Threading.Tasks.TaskStatus.Canceled;
                }
                catch (Exception exception)
                {
                    Logger.LogError(exception, "[ExecuteTaskSchedule] (Run) Task '{0}' failed", task.Identifier);
                    status = TaskExecuteOperationStatus.OperationError;
                    cancelableTask.Status = System.Threading.Tasks.TaskStatus.Faulted;
                }
                finally
                {
                    // The run is removed before the end event, so a handler reacting to that event
                    // can start the same single-instance task again.
                    lock (_locker)
                    {
                        _running.Remove(cancelableTask);
                    }
                }
                Raise(cancelableTask, status);
            }, System.Threading.Tasks.TaskCreationOptions.LongRunning);

            return cancelableTask;
        }

        private void Raise(CancelableTask cancelableTask, TaskExecuteOperationStatus status)
        {
            try
            {
                // A throwing handler is logged and swallowed, so it cannot fault the worker or
                // stop the schedule check.
                OnTaskExecutionOperated?.Invoke(this, new OperationEventArgs(cancelableTask, status));
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "[ExecuteTaskSchedule] (Raise) Handler of {0} failed", status);
            }
        }
    }
}
