using System;
using System.Threading;
using ElteLix.Library;
using ElteLix.PrintAgent.PrintTracker.Resources; 

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// Monitor base class that is polled based on the timer.
    /// </summary>
    internal abstract class PollingMonitor : IDisposable
    {
        #region Fields

        private TimeSpan pollPeriod;
        private Timer pollTimer;
        /// <summary>
        /// Guards creating, rescheduling and disposing the timer, so a callback never reschedules a
        /// timer that StopTimer has just disposed.
        /// </summary>
        private Object timerLock = new Object();

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Instantiate a monitor with a default polling period.
        /// </summary>
        /// <param name="defaultPollPeriod">Default polling period.</param>
        internal PollingMonitor(TimeSpan defaultPollPeriod)
        {
            // A zero or negative period is rejected here, and is checked again on every
            // StartTimer.
            CheckPollPeriod(defaultPollPeriod);
            this.pollPeriod = defaultPollPeriod;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Validate a polling period.
        /// </summary>
        /// <param name="pollPeriod">Polling period to validate.</param>
        private static void CheckPollPeriod(TimeSpan pollPeriod)
        {
            // Zero counts as invalid because a zero period would make the timer fire back to back.
            if (pollPeriod <= TimeSpan.Zero)
            {
                throw new InvalidOperationException(SR.ErrorInvalidPollPeriod);
            }
        }

        /// <summary>
        /// Releases all resources used by the object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Suppresses finalization; this class has no finalizer, but a derived class might add
            // one.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the object and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// True to release both managed and unmanaged resources; false to release only unmanaged
        /// resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            this.StopTimer();
        }

        /// <summary>
        /// Implemented by derived classes to perform a monitor service at the polling period.
        /// </summary>
        /// <param name="state">State object passed to StartTimer.</param>
        protected abstract void OnPollTimer(Object state);

        /// <summary>
        /// Start a polling timer.
        /// </summary>
        /// <param name="state">State object passed to OnPollTimer.</param>
        protected void StartTimer(Object state)
        {
            // Rechecks the period in case a derived class has changed it after construction.
            CheckPollPeriod(this.pollPeriod);

            lock (this.timerLock)
            {
                // The timer is created to fire once, immediately; the callback schedules each
                // following firing, so calls never overlap.
                if (null == this.pollTimer)
                {
                    // Create a timer to check printer status.
                    this.pollTimer = new Timer(new TimerCallback(TimerCallback), state, 0, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Stop a polling timer.
        /// </summary>
        protected void StopTimer()
        {
            lock (this.timerLock)
            {
                if (null != this.pollTimer)
                {
                    // Disposing does not wait for a callback already running, so OnPollTimer can
                    // still finish once after this returns.
                    this.pollTimer.Dispose();
                    this.pollTimer = null;
                }
            }
        }

        /// <summary>
        /// Handler for the polling timer.
        /// </summary>
        /// <param name="state">State object specified when the timer was created.</param>
        private void TimerCallback(Object state)
        {
            // Use system time because we're going to be comparing times.
            DateTime startTime = DateTime.Now;

            // Exceptions are logged and swallowed so that one failed poll does not stop the timer
            // from being rescheduled.
            try
            {
                OnPollTimer(state); // Call the derived class handler.
            }
            catch (Exception e)
            {
                Log.ReportError("[PollingMonitor.OnPollTimer] An exception occurred while running the timer callback method: {0}", e.Message);
                Log.ReportException(e);
                // will reset the timer
            }

            // compute next time
            DateTime endTime = DateTime.Now;

            // Reset the timer.
            lock (this.timerLock)
            {
                // A null timer means StopTimer ran during the callback, so nothing is rescheduled.
                if (null != this.pollTimer)
                {
                    // Subtract the number of milliseconds this operation took from
                    // the poll period to arrive at a somewhat-constant period.
                    // This is a best-effort to reduce noise in the polling period
                    // between samples.
                    long timeLeft = (long)this.pollPeriod.TotalMilliseconds - (long)(endTime - startTime).TotalMilliseconds;

                    // If the poll took longer than the period, the wait falls back to a full
                    // period rather than firing at once.
                    if (timeLeft < 0)
                    {
                        timeLeft = (long)this.pollPeriod.TotalMilliseconds;
                    }

                    // Rescheduled as a single firing again, so the next poll starts only after
                    // this one has returned.
                    this.pollTimer.Change(timeLeft, Timeout.Infinite);
                }
            }
        }

        #endregion Methods
    }
}
