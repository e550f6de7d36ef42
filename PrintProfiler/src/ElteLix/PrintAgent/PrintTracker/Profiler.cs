/*
 * Runs the print profiler on the calling thread: Run calls OnStart, blocks on the supplied wait
 * handle, then calls OnStop. OnStart picks a cluster or basic printer provider and starts either
 * zero impact mode or job logging mode. Zero impact mode only creates a
 * ZeroImpactPrinterProcessor. Job logging mode wires PrintQueueMonitor, PrintJobWatcher,
 * PrintJobProcessor and SpoolerRestartMonitor together through HookEvents: queues announced by the
 * monitor become watched queues, each new job is read and handed to the processor, and the
 * processor's result is reported back to the watcher. After every so many jobs, fault checks may
 * mark the profiler faulted and signal the wait handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Threading;
using ElteLix.Library;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// High-level functionality for the print profiler.
    /// </summary>
    internal sealed class Profiler : IDisposable
    {
        /// <summary>
        /// Incremented atomically for each new job so that event threads can count jobs
        /// concurrently.
        /// </summary>
        private int jobCount;
        /// <summary>
        /// Set only after StartJobLoggingMode returns; OnStop unhooks events only when it is true.
        /// </summary>
        private bool jobLoggingMode;
        /// <summary>
        /// Checked before minorFaults; the minor set is only evaluated when no major fault is
        /// found.
        /// </summary>
        private ICollection<IFaultTest> majorFaults;
        private ICollection<IFaultTest> minorFaults;
        private IPrinterProvider printerProvider;
        private PrintJobProcessor printJobProcessor;
        private PrintJobWatcher printJobWatcher;
        private PrintQueueMonitor printQueueMonitor;
        private SpoolerRestartMonitor spoolerRestartMonitor;
        /// <summary>
        /// Kept by Run so that Stop, including the call from RunFaultChecks, can signal it.
        /// </summary>
        private EventWaitHandle stopEventWaitHandle;
        private ZeroImpactPrinterProcessor zeroImpactPrinterProcessor;

        #region Constructor

        /// <summary>
        /// Creates a new instance of the print profiler.
        /// </summary>
        public Profiler()
        {
            
        }

        #endregion

        #region Public members

        public event EventHandler Started;

        #endregion

        #region Implementation of IDisposable

        /// <summary>
        /// Disposes the components and clears their fields; the queue monitor's disposal also
        /// disables its job monitoring. Unhooking and attribute cleanup happen in OnStop.
        /// </summary>
        public void Dispose()
        {
            if (this.printQueueMonitor != null)
            {
                this.printQueueMonitor.Dispose();
                this.printQueueMonitor = null;
            }

            if (this.printJobWatcher != null)
            {
                this.printJobWatcher.Dispose();
                this.printJobWatcher = null;
            }

            if (this.spoolerRestartMonitor != null)
            {
                this.spoolerRestartMonitor.Dispose();
                this.spoolerRestartMonitor = null;
            }

            if (this.zeroImpactPrinterProcessor != null)
            {
                this.zeroImpactPrinterProcessor.Dispose();
                this.zeroImpactPrinterProcessor = null;
            }
        }

        #endregion

        #region Private members

        /// <summary>
        /// With false it unhooks the same six handlers, so it must only be called after the job
        /// logging components exist, as OnStop ensures through jobLoggingMode.
        /// </summary>
        private void HookEvents(bool hook)
        {
            if (hook)
            {
                this.printJobProcessor.PrintJobProcessed += OnPrintJobProcessorPrintJobProcessed;
                this.printJobProcessor.PrintJobProcessingError += OnPrintJobProcessorPrintJobProcessingError;
                this.printQueueMonitor.StartMonitoringQueue += OnPrintQueueMonitorStartMonitoringQueue;
                this.printQueueMonitor.StopMonitoringQueue += OnPrintQueueMonitorStopMonitoringQueue;
                this.printJobWatcher.NewPrintJob += OnPrintJobWatcherNewPrintJob;
                this.spoolerRestartMonitor.SpoolerRestarted += OnSpoolerRestarted;
            }
            else
            {
                this.printJobProcessor.PrintJobProcessed -= OnPrintJobProcessorPrintJobProcessed;
                this.printJobProcessor.PrintJobProcessingError -= OnPrintJobProcessorPrintJobProcessingError;
                this.printQueueMonitor.StartMonitoringQueue -= OnPrintQueueMonitorStartMonitoringQueue;
                this.printQueueMonitor.StopMonitoringQueue -= OnPrintQueueMonitorStopMonitoringQueue;
                this.printJobWatcher.NewPrintJob -= OnPrintJobWatcherNewPrintJob;
                this.spoolerRestartMonitor.SpoolerRestarted -= OnSpoolerRestarted;
            }
        }

        /// <summary>
        /// Initializes the profiler's logging subsystem.
        /// </summary>
        public static void InitializeLogging()
        {
            // Logging settings are re-read from the registry on every call, and every new job
            // calls this.
            Log.ReadConfigFromRegistry(Settings.ProfilerRegistryKey + @"\" + Resources.Registry.LogSubKey);
            Log.SourceName = "ServerProfiler";
        }

        private void OnPrintJobProcessorPrintJobProcessed(object sender, PrintJobEventArgs e)
        {
            // The processor's outcome is passed back to the watcher by printer name and job ID.
            this.printJobWatcher.PrintJobProcessed(e.PrinterName, e.JobId);
        }

        private void OnPrintJobProcessorPrintJobProcessingError(object sender, PrintJobEventArgs e)
        {
            this.printJobWatcher.PrintJobProcessedWithErrors(e.PrinterName, e.JobId);
        }

        private void OnPrintJobWatcherNewPrintJob(object sender, PrintJobEventArgs e)
        {
            // Logging configuration is refreshed for every new job, so changed settings take
            // effect without a restart.
            InitializeLogging();

            // Example: with FaultCheckJobFrequency set to 10, checks run on the 10th, 20th and
            // 30th job and so on.
            int currentCount = Interlocked.Increment(ref this.jobCount);
            if (Settings.FaultCheckingEnabled && (currentCount % Settings.FaultCheckJobFrequency) == 0)
            {
                // invoke the fault checks every few times
                this.RunFaultChecks();
            }

            // A failure to read or process the job is logged, and the next job is still handled.
            try
            {
                // get the data for the new print job
                PrintJobInformation jobInfo = PrintJobInformation.GetPrintJobInformation(e.PrinterName,
                    e.JobId, true);

                // process the new print job
                this.printJobProcessor.ProcessJob(jobInfo);
            }
            catch (Exception exception)
            {
                Log.ReportError(
                    "[Profiler.OnPrintJobWatcherNewPrintJob] Error: Failed to get print job information for job ID {0} on printer '{1}'.  {2}", 
                    e.JobId, e.PrinterName, exception.Message);

                Log.ReportException(exception);
            }
        }

        private void OnPrintQueueMonitorStartMonitoringQueue(object sender, QueueMonitorEventArgs e)
        {
            // Queue names announced by the queue monitor become the watcher's watched queues.
            this.printJobWatcher.AddWatchedQueues(e.PrinterName);
        }

        private void OnPrintQueueMonitorStopMonitoringQueue(object sender, QueueMonitorEventArgs e)
        {
            this.printJobWatcher.RemoveWatchedQueues(e.PrinterName);
        }

        private void OnSpoolerRestarted(object sender, EventArgs e)
        {
            Log.ReportDebug(Log.DetailMedium, "[Profiler.OnSpoolerRestarted] Refreshing event monitoring.");

            // always check queue monitoring upon a spooler restart
            if(!this.printQueueMonitor.Monitoring)
            {
                // If monitoring was never started, for example because the spooler was down at
                // startup, it is started here.
                this.printQueueMonitor.EnablePrintJobMonitoring();
            }

            // Both the watcher and the queue monitor refresh their spooler notifications after the
            // restart.
            this.printJobWatcher.RefreshEventMonitoring();
            this.printQueueMonitor.RefreshEventMonitoring();

            return;
        }

        /// <summary>
        /// Starts the profiler service.
        /// </summary>
        private void OnStart()
        {
            // Fault tests and the provider are set up before either mode starts; the provider is a
            // cluster provider on a cluster server and a basic provider otherwise.
            Log.ReportDebug(Log.DetailMedium, "[Profiler.OnStart] Starting the profiler.");

            // setup faults we will check for
            this.majorFaults = new IFaultTest[]
            {
                new DiskSpaceFaultTest(Settings.TrackerSpoolDirectory, Settings.MinDiskSpaceLimit),
                new TempFilesFaultTest(Settings.TrackerSpoolDirectory, Settings.MaxTemporaryFileCount)
            };

            this.minorFaults = new IFaultTest[]
            {
                new ComTaskMasterFaultTest()
            };

            if (ClusterInformation.IsClusterServer)
            {
                this.printerProvider = new ClusterPrinterProvider();
            }
            else
            {
                this.printerProvider = new BasicPrinterProvider();
            }

            // Only one mode runs; zero impact mode creates no watcher, queue monitor or spooler
            // monitor.
            if (Settings.ZeroImpactMode)
            {
                // use zero impact mode
                this.StartZeroImpactMode();
            }
            else
            {
                // use normal mode
                this.StartJobLoggingMode();
                this.jobLoggingMode = true;
            }

            // Started is raised synchronously and completes before Run blocks on the wait handle.
            OnStarted(EventArgs.Empty);
        }

        private void StartJobLoggingMode()
        {
            Log.ReportDebug(Log.DetailMedium, "[Profiler.StartJobLoggingMode] Starting in 'Normal' mode.");

            // The components are created in this order before any event is hooked, because
            // HookEvents needs all of them.
            this.printQueueMonitor = new PrintQueueMonitor(Settings.QueueMonitorPollPeriod,
                this.printerProvider);

            this.printJobWatcher = new PrintJobWatcher(Settings.MissedJobPollPeriod);
            this.printJobWatcher.MaxPrintJobProcessingFailures = Settings.MaxPrintJobProcessingFailures;
            this.printJobWatcher.StalledJobCheckInterval = Settings.StalledJobCheckInterval;
            // The watcher's purge states are replaced with a copy of the configured ones, added
            // through the ICollection interface.
            this.printJobWatcher.StalledJobPurgeStates.Clear();
            foreach (System.Collections.Generic.KeyValuePair<string, PrintJobStatus> pair in Settings.StalledJobPurgeStates)
            {
                ((ICollection<System.Collections.Generic.KeyValuePair<string, PrintJobStatus>>)
                    this.printJobWatcher.StalledJobPurgeStates).Add(pair);
            }

            // The job tag is read from Settings on each RefreshJobTag event instead of being fixed
            // here.
            this.printJobProcessor = new PrintJobProcessor(Settings.TrackerSpoolDirectory, Settings.JobTag);

            // we set this handler up so we don't have to refresh the job settings every time we start processing a print job.
            this.printJobProcessor.RefreshJobTag += (sender, e) => { e.JobTag =  Settings.JobTag; };

            this.spoolerRestartMonitor = new SpoolerRestartMonitor(Settings.SpoolerMonitorPollPeriod);

            // Events are hooked before anything starts, so the first queue announcements and new
            // jobs are not lost.
            this.HookEvents(true);

            this.spoolerRestartMonitor.StartMonitoring();

            // Queue monitoring starts now only if the spooler is running; otherwise
            // OnSpoolerRestarted starts it when Monitoring is still false.
            if(this.spoolerRestartMonitor.SpoolerServiceRunning)
            {
                this.printQueueMonitor.EnablePrintJobMonitoring();
            }
        }

        private void StartZeroImpactMode()
        {
            Log.ReportDebug(Log.DetailMedium, "[Profiler.StartZeroImpactMode] Starting in 'Zero Impact' mode.");
            this.zeroImpactPrinterProcessor = new ZeroImpactPrinterProcessor(Settings.TrackerSpoolDirectory,
                this.printerProvider);
        }

        private void OnStarted(EventArgs e)
        {
            EventHelper.Invoke(this.Started, this, e);
        }

        private void OnStop()
        {
            Log.ReportDebug(Log.DetailMedium, "[Profiler.OnStop] Stopping the profiler.");

            // stop all activity
            if (this.jobLoggingMode)
            {
                // Unhooking first stops new jobs and queue announcements from reaching components
                // that are being shut down.
                this.HookEvents(false);
            }

            if (this.printJobWatcher != null)
            {
                // The watched queues are cleared before the queue monitor disables itself; because
                // the handlers are unhooked, its stop events no longer reach the watcher.
                this.printJobWatcher.RemoveAllWatchedQueues();
            }

            if (this.printQueueMonitor != null)
            {
                this.printQueueMonitor.DisablePrintJobMonitoring();
            }

            if (this.spoolerRestartMonitor != null)
            {
                this.spoolerRestartMonitor.StopMonitoring();
            }

            // reset print queue monitoring at the end if we are disabling job tracking due to a fault
            // and the profiler is no longer enabled.
            if (Settings.ProfilerFaulted && !Settings.ProfilerEnabled)
            {
                // After a fault, the agent's printer data is removed from every printer, and the
                // saved retention bits are restored.
                if (this.printerProvider != null)
                {
                    Log.ReportWarning(
                        "[Profiler.OnStop] The profiler has encountered a fault condition and will now disable print queue monitoring.");

                    PrintQueueMonitor.DisablePrintQueueMonitoring(this.printerProvider);
                }
            }

            // The provider is released; Dispose is still needed for the components.
            printerProvider = null;
        }

        /// <summary>
        /// Starts the profiler in the current thread and waits for the profiler to stop.
        /// </summary>
        /// <param name="stopWaitHandle"></param>
        public void Run(EventWaitHandle stopWaitHandle)
        {
            #region Contract
            if (stopWaitHandle == null)
            {
                throw new ArgumentNullException("stopWaitHandle");
            }
            #endregion
            // Stored before OnStart, so a fault found while starting can already signal the
            // handle.
            this.stopEventWaitHandle = stopWaitHandle;
            this.OnStart();
            // Blocks until Stop, or any other holder of the handle, sets it.
            stopWaitHandle.WaitOne();
            this.OnStop();
        }

        /// <summary>
        /// Checks for certain faults and disables the profiler and causes it to stop if necessary.
        /// </summary>
        private void RunFaultChecks()
        {
            string errorMessage;
            // The || short-circuits, so errorMessage comes from whichever set reports the fault.
            if (FaultConditions.Check(this.majorFaults, out errorMessage) ||
                FaultConditions.Check(this.minorFaults, out errorMessage))
            {
                // log the error message
                try
                {
                    // The finally block makes sure the faulted flag is set and the stop signal is
                    // sent even if writing to the event log throws.
                    ProfilerEventLog.WriteEntry(String.Format(CultureInfo.CurrentCulture, Resources.SR.ProfilerDisabledMessage, errorMessage),
                        EventLogEntryType.Error);
                }
                finally
                {
                    // inform the service helper we have gone offline.
                    Settings.ProfilerFaulted = true;

                    this.Stop();
                }
            }
        }

        /// <summary>
        /// Informs the profiler to stop operating and any waiting thread in <see cref="Run(EventWaitHandle)"/>
        /// should continue running.
        /// </summary>
        public void Stop()
        {
            // Does nothing if Run was never called or the handle is already closed.
            if (this.stopEventWaitHandle != null && !this.stopEventWaitHandle.SafeWaitHandle.IsClosed)
            {
                Log.ReportDebug(Log.DetailMedium, "[Profiler.Stop] Signalling the profiler to stop.");
                this.stopEventWaitHandle.Set();
            }
        }

        #endregion
    }
}
