/*
 * Runs a thread delegate on a one-shot timer that is re-armed at every firing. The task runs
 * either at a fixed time of day, repeated every Period, or repeatedly within a daily from-to
 * window. Schedule computes the delay, creates or re-arms the timer under syncRoot and writes the
 * settings to the registry. OnRun re-arms first, then starts a thread running threadStart with
 * this task as argument and blocks until that thread ends. Unschedule or Dispose removes the
 * timer.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;

namespace ElteLix.PrintAgent
{
    public partial class ScheduledTask : IDisposable
    {
        /// <summary>
        /// Start and end both 00:00 select the fixed-time branch of Schedule, so the default is a
        /// daily run at midnight with a 24-hour period, a one-minute retry period and three
        /// retries.
        /// </summary>
        public ScheduledTask(string taskName, ParameterizedThreadStart threadStart)
        {
            this.taskName = taskName;
            this.threadStart = threadStart;
            runStartTime = new TimeSpan(0, 0, 0);
            runEndTime = TimeSpan.Zero;
            period = new TimeSpan(24, 0, 0);
            retryPeriod = TimeSpan.FromMinutes(1);
            maxRetryCount = 3;
        }

        public ScheduledTask(string taskName, ParameterizedThreadStart threadStart, TimeSpan runStartTime, TimeSpan runEndTime, TimeSpan period)
        {
            this.taskName = taskName;
            this.threadStart = threadStart;
            this.runStartTime = runStartTime;
            this.runEndTime = runEndTime;
            this.period = period;
            this.retryPeriod = TimeSpan.FromMinutes(1);
            this.maxRetryCount = 3;

            // The check runs after the fields are assigned, so a null name still throws before the
            // instance can be used.
            if (taskName == null)
            {
                throw new ArgumentNullException("taskName");
            }
        }

        public void ReadFromRegistry()
        {
            // CreateSubKey opens the key or creates it; a key with no values counts as a first run
            // and is seeded from the in-memory settings instead of being read.
            RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryKeyName);
            if (key.GetValueNames().Length == 0)
            {
                SaveToRegistry();
                key.Close();
                return;
            }
            // Once any value exists, all four are expected; retryPeriod is reset to one minute
            // rather than read.
            runStartTime = TimeSpan.Parse(key.GetValue("StartTime").ToString());
            runEndTime = TimeSpan.Parse(key.GetValue("EndTime").ToString());
            period = TimeSpan.Parse(key.GetValue("Period").ToString());
            maxRetryCount = int.Parse(key.GetValue("RetryCount").ToString());
            retryPeriod = TimeSpan.FromMinutes(1);
            key.Close();
        }

        public void SaveToRegistry()
        {
            // Schedule runs on the caller and again at once on the timer thread; one writer at a
            // time (Mono's registry drops a key shared by two open handles when one closes).
            lock (this)
            {
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryKeyName);
                key.SetValue("StartTime", runStartTime.ToString());
                key.SetValue("EndTime", runEndTime.ToString());
                key.SetValue("Period", period.ToString());
                key.SetValue("RetryCount", maxRetryCount.ToString());
                key.Close();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            Unschedule();
        }

        public void Dispose()
        {
            Unschedule();
            GC.SuppressFinalize(this);
        }

        public string TaskName { get { return taskName; } }
        /// <summary>
        /// Each task keeps its settings in its own subkey, named after the task, under HKLM.
        /// </summary>
        public string RegistryKeyName { get { return "Software\\Evritro\\" + taskName; } }
        public TimeSpan TimeToWait { get { return timeToWait; } }

        public TimeSpan RunStartTime
        {
            get
            {
                return runStartTime;
            }
            set
            {
                runStartTime = value;
                // This and the other window setters recompute the wait at once only while a timer
                // exists; before Schedule has been called they just store the value.
                if (Scheduled)
                    Schedule();
            }
        }

        public TimeSpan RunEndTime
        {
            get
            {
                return runEndTime;
            }
            set
            {
                runEndTime = value;
                if (Scheduled)
                    Schedule();
            }
        }

        public TimeSpan Period
        {
            get
            {
                return period;
            }
            set
            {
                period = value;
                if (Scheduled)
                    Schedule();
            }
        }

        public int MaxRetryCount
        {
            get
            {
                return maxRetryCount;
            }
            set
            {
                maxRetryCount = value;
            }
        }

        public TimeSpan RetryPeriod
        {
            get
            {
                return retryPeriod;
            }
            set
            {
                retryPeriod = value;
            }
        }

        /// <summary>
        /// True from the first Schedule with a non-negative wait until Unschedule disposes the
        /// timer.
        /// </summary>
        public bool Scheduled
        {
            get
            {
                return timer != null;
            }
        }

        public void Schedule()
        {
            TimeSpan wait;

            DateTime now = DateTime.Now;
            DateTime scheduledStartTime = DateTime.Today + runStartTime;

            // Equal start and end select fixed-time mode. E.g. start 02:00, period 24h, now 05:30
            // gives elapsed 3:30 and a wait of 20:30, i.e. until the next 02:00.
            if (runStartTime.Equals(runEndTime))
            {
                if (DateTime.Now > scheduledStartTime)
                {
                    TimeSpan elapsedSpan = new TimeSpan(now.Ticks - scheduledStartTime.Ticks);
                    // With a zero period the elapsed time is not reduced, so period - elapsed is
                    // negative and the guard below leaves the timer unchanged.
                    if (period > TimeSpan.Zero)
                        elapsedSpan = TimeSpan.FromTicks(elapsedSpan.Ticks % period.Ticks);
                    wait = period - elapsedSpan;
                }
                else
                {
                    wait = new TimeSpan(scheduledStartTime.Ticks - now.Ticks);
                }
            }
            else  // from-to
            {
                // Seconds are dropped, so the window test compares whole minutes of the local
                // clock.
                TimeSpan nowSecIgnoredTs = TimeSpan.Parse(now.ToString("HH:mm"));
                // A start later than the end means the window wraps midnight: with start 22:00 and
                // end 06:00, both 23:15 and 05:00 count as inside.
                if (runStartTime < runEndTime ? (nowSecIgnoredTs >= runStartTime && nowSecIgnoredTs < runEndTime) : (nowSecIgnoredTs >= runStartTime || nowSecIgnoredTs < runEndTime))
                {
                    // start it right away when not yet scheduled
                    wait = timer == null ? TimeSpan.Zero : period;
                }
                else if (nowSecIgnoredTs < runStartTime)
                {
                    // outside range; i.e. wait till next valid period
                    wait = runStartTime - nowSecIgnoredTs;
                }
                else
                {
                    // Only a non-wrapping window past its end gets here; e.g. 08:00-17:00 at 18:00
                    // waits one day minus 10:00, i.e. 14:00, until 08:00 tomorrow. All outside
                    // times of a wrapping window fall before runStartTime and take the branch
                    // above.
                    wait = TimeSpan.FromDays(1) - (nowSecIgnoredTs - runStartTime);
                }
            }

            lock (syncRoot)
            {
                // A negative wait skips the update, leaving any existing timer as it was and
                // saving nothing.
                if (wait >= TimeSpan.Zero)
                {
                    if (timer == null)
                    {
                        // The timer is created disarmed and has an infinite period, so Change
                        // below sets a single due time and each firing must re-arm through
                        // Schedule.
                        timer = new Timer(OnRun, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    }

                    timeToWait = wait;
                    timer.Change(wait, Timeout.InfiniteTimeSpan);

                    // Settings are written after each successful arm, so the registry holds the
                    // window the timer is using.
                    SaveToRegistry();
                }
            }
        }

        public void Unschedule()
        {
            lock (syncRoot)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        /// <summary>
        /// Stored as 0 or 1; ScheduleRetry adds that many minutes to each retry delay.
        /// </summary>
        public void ExponentialBackoff(bool enabled)
        {
            exponentialBackoff = enabled ? 1 : 0;
        }

        public void ForceRunNow()
        {
            lock (syncRoot)
            {
                if (timer != null)
                {
                    // Fires OnRun immediately, which then reschedules as usual; when not
                    // scheduled, this does nothing.
                    timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
                }
            }
        }

        void OnRun(object state)
        {
            try
            {
                // schedule next run right away so it doesn't occurr again all day
                lock (syncRoot)
                {
                    // A callback already queued when Unschedule disposed the timer stops here
                    // without rescheduling or running.
                    if (timer == null)
                        return;
                    // Schedule re-enters syncRoot, which Monitor allows on the same thread;
                    // because the timer exists, a time inside the window yields wait = period.
                    Schedule();
                }

                // A from-to task whose period ran past the end waits for its next start, set above.
                TimeSpan nowSecIgnoredTs = TimeSpan.Parse(DateTime.Now.ToString("HH:mm"));
                // E.g. window 08:00-17:00 with a 4h period fired at 16:00 re-arms for 20:00; at
                // 20:00 the re-arm targets 08:00 and this check returns without running the work.
                if (!runStartTime.Equals(runEndTime) && !(runStartTime < runEndTime ? (nowSecIgnoredTs >= runStartTime && nowSecIgnoredTs < runEndTime) : (nowSecIgnoredTs >= runStartTime || nowSecIgnoredTs < runEndTime)))
                    return;

                Thread thread = new Thread(threadStart);
                thread.Start(this);

                // Joining in one-second steps keeps this timer callback busy until the work thread
                // finishes.
                while (thread.IsAlive)
                {
                    bool joined = thread.Join(TimeSpan.FromMilliseconds(1000));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void ScheduleRetry()
        {
            retryCount++;
            Logging.Logger.Log("Scheduling {0} to retry (retries {1} of {2})", TaskName, retryCount, MaxRetryCount);
            // The retry delay is retryPeriod plus exponentialBackoff minutes, e.g. 1 + 1 = 2
            // minutes with backoff on; timer is used directly, so the task must be scheduled.
            timer.Change(retryPeriod.Add(TimeSpan.FromMinutes(exponentialBackoff)), Timeout.InfiniteTimeSpan);
        }

        string taskName = null;
        ParameterizedThreadStart threadStart = null;

        TimeSpan runStartTime;
        TimeSpan runEndTime;
        TimeSpan period;
        TimeSpan timeToWait;

        TimeSpan retryPeriod;
        int retryCount;
        int maxRetryCount;

        Timer timer = null;
        readonly object syncRoot = new object();

        int exponentialBackoff;

        Random rand = new Random();

    }
}
