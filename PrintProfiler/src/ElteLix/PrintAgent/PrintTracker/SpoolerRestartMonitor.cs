using System;
using System.ServiceProcess;
using System.Threading;
using ElteLix.Library;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// This fault test ensures that the Spooler has not been restarted.
    /// </summary>
    internal class SpoolerRestartMonitor : PollingMonitor
    {
        #region Fields

        /// <summary>
        /// Holds the status from the most recent poll; it is false until StartMonitoring or the
        /// first poll has run.
        /// </summary>
        private bool spoolerServiceRunning;
        private const string SpoolerServiceName = "Spooler";

        #endregion Fields

        #region Class members

        /// <summary>
        /// The restart event.
        /// </summary>
        public event EventHandler SpoolerRestarted;

        /// <summary>
        /// Construct a Spooler restart monitor.
        /// </summary>
        /// <param name="defaultPollPeriod">The initial polling period.</param>
        public SpoolerRestartMonitor(TimeSpan defaultPollPeriod)
            : base(defaultPollPeriod)
        { }

        #endregion Class members

        #region Properties

        /// <summary>
        /// Gets the status of the Spooler service.
        /// </summary>
        public bool SpoolerServiceRunning
        {
            get { return this.spoolerServiceRunning; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Checks the status of the Spooler service, using the value specified as the spooler state object.
        /// </summary>
        private void CheckSpoolerServiceStatus()
        {
            // Defaults to not running, so an uninstalled spooler is treated as stopped.
            bool running = false;

            if (ServiceOperations.IsServiceInstalled(SpoolerServiceName))
            {
                ServiceControllerStatus spoolerSvcStatus = ServiceOperations.GetServiceStatus(SpoolerServiceName);
                running = (ServiceControllerStatus.Running == spoolerSvcStatus);
            }

            this.spoolerServiceRunning = running;
        }

        /// <summary>
        /// Releases the unmanaged resources used by the object and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Stops the timer before the base dispose runs; the base stops it again, which
                    // has no effect once the timer is null.
                    this.StopMonitoring();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Implementation of the polling period method.
        /// </summary>
        /// <param name="state">Timer state object - polling monitor.</param>
        protected override void OnPollTimer(Object state)
        {
            // Captures the previous status before the check overwrites it; only a change from
            // stopped to running raises the event.
            bool oldStatus = this.spoolerServiceRunning;

            // Check the status, then if it was off/false (not-running), raise the event.
            CheckSpoolerServiceStatus();

            // A spooler that stops and starts again between two polls is never seen as stopped, so
            // no event is raised for it.
            if ((this.spoolerServiceRunning) && (!oldStatus))
            {
                Log.ReportDebug(Log.DetailMedium, "[SpoolerRestartMonitor.OnPollTimer] Spooler transitioned to running state.");
                OnSpoolerRestarted(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises the SpoolerRestarted event.
        /// </summary>
        /// <param name="e">No event arguments.</param>
        protected virtual void OnSpoolerRestarted(EventArgs e)
        {
            // Handlers are invoked asynchronously so a slow handler cannot hold up the poll timer
            // thread.
            EventHelper.InvokeAsync<EventArgs>(SpoolerRestarted, this, e);
        }

        /// <summary>
        /// Start monitoring the Spooler service.
        /// </summary>
        public void StartMonitoring()
        {
            // Takes a baseline first, so a spooler that is already running at start does not raise
            // a restart event on the first poll.
            CheckSpoolerServiceStatus();
            // Calling this a second time while the timer exists does not create another timer.
            StartTimer(null);
        }
        
        /// <summary>
        /// Stop monitoring.
        /// </summary>
        public void StopMonitoring()
        {
            StopTimer();
        }

        #endregion Methods
    }
}
