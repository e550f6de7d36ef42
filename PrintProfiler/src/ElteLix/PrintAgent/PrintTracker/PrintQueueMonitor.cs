/*
 * Keeps the tracked print queues set to retain printed jobs, and announces which queue names are
 * tracked through StartMonitoringQueue and StopMonitoringQueue. EnablePrintJobMonitoring() sets
 * the monitoring flag, starts the base poll timer and subscribes to printer add and delete
 * notifications from a PrinterChangeMonitor. Both the timer and those notifications run
 * RefreshQueueMonitoring, which walks the provider's printers, filters them with
 * ShouldMonitorQueue, and then either enables tracking or disables it. Enabling saves the old
 * attributes and a Tracked flag as printer data; disabling restores the job retention bits.
 * monitoredPrinters is the shared record of tracked names and is guarded by its own lock, while
 * the monitoring flag is guarded by monitoringLock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Linq;
using System.Threading;
using ElteLix.Library;
using ElteLix.SecureRelease.Library;
using ElteLix.SecureRelease.Library.ExtensionMethods;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// Monitors one or more print queues for new jobs, and raises
    /// an event indicating that new print jobs are available.
    /// </summary>
    internal class PrintQueueMonitor : PollingMonitor
    {
        /// <summary>
        /// Read under monitoringLock once per printer by RefreshQueueMonitoring; while false, a
        /// refresh only collects printer names and never enables a queue.
        /// </summary>
        bool monitoring;
        IPrinterProvider printerProvider;
        ElteLix.Library.PrinterChangeMonitor queueChangeMonitor;
        /// <summary>
        /// Incremented on every poll tick; each multiple of RefreshEventMonitoringInterval triggers
        /// RefreshEventMonitoring.
        /// </summary>
        int refreshEventMonitoringCount;
        object monitoringLock = new object();
        /// <summary>
        /// Qualified names of tracked queues, matched case-insensitively; the list itself is the
        /// lock object for every access.
        /// </summary>
        List<String> monitoredPrinters = new List<string>();

        // Registry values that store the evritro attributes on a printer
        private const string PrintAgentDataKeyName = @"ElteLix\PrintAgent";
        /// <summary>
        /// Written as 1 when a queue becomes tracked and 0 when tracking stops;
        /// DisablePrintQueueMonitoring deletes it.
        /// </summary>
        private const string TrackedValueName = "Tracked";
        /// <summary>
        /// Holds the full attribute value from before KeepPrintedJobs was forced on, so the job
        /// retention bits can be put back later.
        /// </summary>
        private const string OldAttributesValueName = "OldAttributes";

        // Number of cycles before refreshing the event monitoring.
        private const int RefreshEventMonitoringInterval = 5;


        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="defaultPollPeriod">The polling period to use.</param>
        /// <param name="printerProvider">Print provider used to access the local queues.</param>
        public PrintQueueMonitor(TimeSpan defaultPollPeriod, IPrinterProvider printerProvider)
            : base(defaultPollPeriod)
        {
            #region Contract

            // A null provider would only fail later on the first poll, so it is rejected here.
            if (printerProvider == null)
            {
                throw new ArgumentNullException("printerProvider");
            }

            #endregion

            this.printerProvider = printerProvider;
            // Created idle; it does not deliver notifications until EnablePrintJobMonitoring
            // starts it on the local server.
            this.queueChangeMonitor = new ElteLix.Library.PrinterChangeMonitor();
        }

        #endregion

        #region Public members

        /// <summary>
        /// Raised through EventHelper.InvokeAsync, so handlers may still be running after the
        /// raising method returns.
        /// </summary>
        public event EventHandler<QueueMonitorEventArgs> StartMonitoringQueue;

        public event EventHandler<QueueMonitorEventArgs> StopMonitoringQueue;

        /// <summary>
        /// Throws ArgumentException for a null or empty name. When ensureIsValid is true, it also
        /// throws InvalidOperationException if the printer does not exist.
        /// </summary>
        private static void CheckPrinterName(string printerName, bool ensureIsValid)
        {
            #region Contract

            if (String.IsNullOrEmpty(printerName))
            {
                throw new ArgumentException(
                    String.Format(CultureInfo.CurrentCulture, Resources.SR.ArgumentMustNotBeEmpty, "printerName"));
            }

            // if desired, make sure the specified printer is valid
            if (ensureIsValid && !ElteLix.Library.PrinterInformation.IsValidPrinter(printerName))
            {
                throw new InvalidOperationException(
                    String.Format(CultureInfo.CurrentCulture, Resources.SR.ErrorInvalidPrinter, printerName));
            }

            #endregion
        }

        /// <summary>
        /// Stops monitoring the queues.
        /// </summary>
        public void DisablePrintJobMonitoring()
        {
            // The timer is stopped before anything else so that no new poll starts re-enabling
            // queues while they are being removed.
            StopTimer();

            // Uses the same lock as RefreshEventMonitoring and Dispose, so unsubscribing and
            // stopping cannot interleave with a refresh of the notification handle.
            lock (queueChangeMonitor)
            {
                queueChangeMonitor.PrinterChange -= OnQueueChangeMonitorPrinterChange;
                queueChangeMonitor.StopMonitoringLocalServer();
            }

            lock (monitoringLock)
            {
                // Clearing the flag makes a refresh that is already running stop enabling further
                // queues.
                monitoring = false;
            }

            // The names are copied first because DisablePrintJobMonitoring(string) removes entries
            // from monitoredPrinters under the same lock; removing while enumerating the live list
            // would invalidate the enumerator.
            StringCollection monitoredPrintersCopy = new StringCollection();
            lock (monitoredPrinters)
            {
                foreach (string printer in monitoredPrinters)
                {
                    monitoredPrintersCopy.Add(printer);
                }
            }

            foreach (string printer in monitoredPrintersCopy)
            {
                DisablePrintJobMonitoring(printer);
            }
        }

        /// <summary>
        /// Stops all monitoring before the change monitor is disposed and set to null under its
        /// lock; base.Dispose runs in finally even if that throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    DisablePrintJobMonitoring();

                    if (queueChangeMonitor != null)
                    {
                        lock (queueChangeMonitor)
                        {
                            queueChangeMonitor.Dispose();
                            queueChangeMonitor = null;
                        }
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Stops monitoring for new jobs for the specified queue.
        /// </summary>
        /// <param name="printerName">Specifies the qualified name of the print queue to stop monitoring.</param>
        public void DisablePrintJobMonitoring(string printerName)
        {
            // Only emptiness is checked, not existence, so names of queues that have already been
            // deleted can still be removed from tracking.
            CheckPrinterName(printerName, false);

            // remove the queue from the list of monitored queues (if present)
            bool printerRemoved = false;
            lock (monitoredPrinters)
            {
                int index = Utilities.FindIndexCaseInsensitive(monitoredPrinters, printerName);
                if (index >= 0)
                {
                    monitoredPrinters.RemoveAt(index);
                    printerRemoved = true;
                }
            }

            // Everything below runs only when the name was actually tracked, so repeated calls for
            // the same queue raise StopMonitoringQueue once.
            if (printerRemoved)
            {
                // A queue that no longer exists has no printer data to update, so the Tracked
                // write is skipped for it.
                if (PrinterInformation.IsValidPrinter(printerName))
                {
                    try
                    {
                        // Only the Tracked flag changes here; the printer attributes are left as
                        // they are, and restoring them is done by DisablePrintQueueMonitoring.
                        PrinterInformation.GetPrinterInformation(printerName).WritePrinterData(
                            PrintAgentDataKeyName, TrackedValueName, 0);
                    }
                    catch (Exception exception)
                    {
                        Log.ReportError(
                            "[PrintQueueMonitor.DisablePrintJobMonitoring] Error: Failed to mark the queue '{0}' as not Tracked.  {1}",
                            printerName, exception.Message);

                        Log.ReportException(exception);
                    }
                }

                Log.ReportDebug(Log.DetailMedium, 
                    "[PrintQueueMonitor.DisablePrintJobMonitoring] Disabled print job monitoring for queue '{0}'.", 
                    printerName);

                try
                {
                    // The name has already left monitoredPrinters, so a failure while raising the
                    // event is only logged and does not re-add it.
                    OnStopMonitoringQueue(new QueueMonitorEventArgs(printerName));
                }
                catch (Exception exception)
                {
                    Log.ReportError(
                        "[PrintQueueMonitor.DisablePrintJobMonitoring] An error occurred while raising the StopMonitoringQueue event: {0}", 
                        exception.Message);

                    Log.ReportException(exception);
                }
            }
        }

        /// <summary>
        /// Puts back the KeepPrintedJobs and DoNotSaveJobs bits from OldAttributes and then deletes
        /// the agent's printer data. With no saved value and force false, nothing is restored, only
        /// cleaned up. With force true, the target becomes the current attributes with both bits
        /// cleared. Any exception is logged and never reaches the caller.
        /// </summary>
        private static void DisablePrintQueueMonitoring(PrinterInformation printerInfo, bool force)
        {
            try
            {
                try
                {
                    // restore the old attributes, or clear the job retention attributes when forced
                    int? oldEvritroAttr = printerInfo.ReadIntegerPrinterData(PrintAgentDataKeyName, 
                        OldAttributesValueName);

                    if (!oldEvritroAttr.HasValue && force)
                    {
                        // Example: with no saved value, current attributes holding KeepPrintedJobs
                        // give a target without it, so the comparison below differs and job
                        // retention is switched off.
                        oldEvritroAttr = (int) printerInfo.Attributes & ~(int)
                            (PrinterAttributes.KeepPrintedJobs | PrinterAttributes.DoNotSaveJobs);
                    }

                    if (oldEvritroAttr.HasValue)
                    {
                        PrinterAttributes oldEvritroAttributes = (PrinterAttributes) oldEvritroAttr;
                        // Only the two retention bits are compared. If the printer already matches
                        // the target, nothing is written or saved.
                        if ((printerInfo.Attributes & (PrinterAttributes.KeepPrintedJobs |
                            PrinterAttributes.DoNotSaveJobs))
                            != (oldEvritroAttributes & (PrinterAttributes.KeepPrintedJobs |
                            PrinterAttributes.DoNotSaveJobs)))
                        {
                            // A freshly read copy is edited and saved; every other attribute bit
                            // of that copy is kept, and only the two retention bits are replaced
                            // from the target.
                            PrinterInformation tempPrinterInfo = PrinterInformation.GetPrinterInformation(
                                printerInfo.QualifiedPrinterName);

                            tempPrinterInfo.Attributes = (tempPrinterInfo.Attributes & ~(PrinterAttributes.KeepPrintedJobs |
                                PrinterAttributes.DoNotSaveJobs)) | (oldEvritroAttributes & (PrinterAttributes.KeepPrintedJobs |
                                PrinterAttributes.DoNotSaveJobs));

                            tempPrinterInfo.Save();
                        }
                    }
                }
                finally
                {
                    // The cleanup runs in finally, so the saved attributes and the Tracked flag
                    // are removed even if restoring failed. The agent key and then the parent key
                    // are deleted only once they are empty.
                    printerInfo.DeletePrinterData(PrintAgentDataKeyName, OldAttributesValueName,
                        true);
                    printerInfo.DeletePrinterData(PrintAgentDataKeyName, TrackedValueName, true);
                    printerInfo.DeletePrinterDataIfKeyEmpty(PrintAgentDataKeyName, true);
                    printerInfo.DeletePrinterDataIfKeyEmpty(@"ElteLix", true);
                }

                Log.ReportDebug(Log.DetailMedium, 
                    "[PrintQueueMonitor.DisablePrintQueueMonitoring] Disabled queue monitoring for queue '{0}'.", 
                    printerInfo.QualifiedPrinterName);
            }
            // don't let a failure in here throw an unhandled exception
            catch (Exception exception)
            {
                // The failure is logged and swallowed so that one bad queue does not stop callers
                // that loop over printers.
                Log.ReportError(
                    "[PrintQueueMonitor.DisablePrintQueueMonitoring] Failed to disable print queue monitoring for queue '{0}'.  {1}",
                    printerInfo.QualifiedPrinterName, exception.Message);
            }
        }

        /// <summary>
        /// Cleans up every printer the provider returns without forcing, so only queues with saved
        /// OldAttributes get their retention bits restored; all of them lose the agent's printer
        /// data.
        /// </summary>
        public static void DisablePrintQueueMonitoring(IPrinterProvider printerProvider)
        {
            #region Contract

            if (printerProvider == null)
            {
                throw new ArgumentNullException("printerProvider");
            }

            #endregion

            foreach (PrinterInformation printerInfo in printerProvider.GetPrinters())
            {
                DisablePrintQueueMonitoring(printerInfo, false);
            }
        }

        /// <summary>
        /// Starts monitoring for new jobs for the queues.
        /// </summary>
        public void EnablePrintJobMonitoring()
        {
            // The flag is set before the timer starts so that the first poll already enables
            // queues.
            lock (monitoringLock)
            {
                monitoring = true;
            }

            // start the timer
            StartTimer(null);

            // monitor for changes in the queue list
            lock (queueChangeMonitor)
            {
                try
                {
                    // If starting the server monitor throws, the handler stays attached and the
                    // error is only logged; queue refreshes then come from the poll timer alone.
                    queueChangeMonitor.PrinterChange += OnQueueChangeMonitorPrinterChange;
                    // Only printer additions and deletions are watched; job changes are not
                    // handled here.
                    queueChangeMonitor.StartMonitoringLocalServer(
                        ElteLix.Library.PrinterChanges.Add | ElteLix.Library.PrinterChanges.Delete,
                        null, null);
                }
                catch (Exception exception)
                {
                    Log.ReportError(
                        "[PrintQueueMonitor.EnablePrintJobMonitoring] Exception caught - {0}", 
                        exception.Message);
                }
            }
        }

        /// <summary>
        /// Starts monitoring for new jobs for the specified queue.
        /// </summary>
        /// <param name="printerInfo">Specifies the print queue to monitor.</param>
        /// <param name="newlyAddedPrinter">Whether the print queue was just added.</param>
        private void EnablePrintJobMonitoring(PrinterInformation printerInfo, bool newlyAddedPrinter)
        {
            // Called for each queue that passes ShouldMonitorQueue on every refresh. It forces
            // KeepPrintedJobs on if needed, verifies that the bit persisted, and only then marks
            // the queue Tracked and adds it to monitoredPrinters.
            string printerName = printerInfo.QualifiedPrinterName;

            // look for the job retention attribute
            bool printerMarkedTracked = false;
            // True when KeepPrintedJobs is not set; only then are attributes saved and changed.
            if ((int)PrinterAttributes.KeepPrintedJobs != 
                ((int) printerInfo.Attributes & (int) PrinterAttributes.KeepPrintedJobs))
            {
                // job retention not enabled, try to enable it
                try
                {
                    #region Attribute Saving Sequence
                    
                    // add a delay for newly added printers so the spooler can catch up before we do anything
                    if (newlyAddedPrinter)
                    {
                        // This blocks the calling timer or notification thread for two seconds
                        // before the attributes are read.
                        Thread.Sleep(TimeSpan.FromSeconds(2));
                    }

                    // store the old attributes
                    PrinterInformation tempPrinterInfo = PrinterInformation.GetPrinterInformation(
                        printerInfo.QualifiedPrinterName);

                    // The whole attribute value is stored, not just the retention bits, so
                    // DisablePrintQueueMonitoring can later extract the two bits it restores.
                    PrinterAttributes oldAttributes = tempPrinterInfo.Attributes;

                    tempPrinterInfo.WritePrinterData(PrintAgentDataKeyName, OldAttributesValueName,
                        (int) oldAttributes);

                    // turn on job retention
                    tempPrinterInfo.Attributes = tempPrinterInfo.Attributes | PrinterAttributes.KeepPrintedJobs;

                    // turn off the DoNotSaveJobs attribute
                    tempPrinterInfo.Attributes = tempPrinterInfo.Attributes & ~PrinterAttributes.DoNotSaveJobs;

                    // Both edits are committed together: KeepPrintedJobs is set and DoNotSaveJobs
                    // is cleared.
                    tempPrinterInfo.Save();

                    #endregion

                    #region Attribute Check Sequence

                    // The printer is re-read so that a save the spooler silently ignored leaves
                    // the queue untracked instead of assumed tracked.
                    PrinterInformation tempPrinterInfo2 = PrinterInformation.GetPrinterInformation(printerName);
                    printerMarkedTracked = (((int)tempPrinterInfo2.Attributes & ((int) PrinterAttributes.KeepPrintedJobs)) ==
                        ((int) PrinterAttributes.KeepPrintedJobs));

                    if (printerMarkedTracked == false)
                    {
                        // print a warning if attribute not written correctly
                        Log.ReportWarning("[PrintQueueMonitor.EnablePrintJobMonitoring] The KeepPrintedJobs attribute was written successfully but is not being persisted.  The printer '{0}' will not be monitored.", printerName);
                    }

                    #endregion
                }
                catch (Exception exception)
                {
                    Log.ReportError(
                        "[PrintQueueMonitor.EnablePrintJobMonitoring] Error: Failed to turn on the Keep Printed Jobs attribute.  {0}", 
                        exception.Message);

                    Log.ReportException(exception);
                }
            }
            else
            {
                // job retention is already enabled
                printerMarkedTracked = true;
            }

            // only proceed if the printer was successfully marked as tracked, otherwise exit
            if (printerMarkedTracked)
            {
                try
                {
                    // Written on every refresh of a retaining queue, even one that is already
                    // tracked.
                    printerInfo.WritePrinterData(PrintAgentDataKeyName, TrackedValueName, 1);

                    lock (monitoredPrinters)
                    {
                        // Already-tracked names are skipped, so StartMonitoringQueue fires once
                        // per queue until it is disabled again.
                        if (Utilities.FindIndexCaseInsensitive(monitoredPrinters, printerName) < 0)
                        {
                            Log.ReportDebug(Log.DetailMedium, "[PrintQueueMonitor.EnablePrintJobMonitoring] Enabled monitoring for queue '{0}'.", printerName);
                            try
                            {
                                // The event is raised before the name is added; if raising throws,
                                // the name stays out of the list and the next refresh tries again.
                                OnStartMonitoringQueue(new QueueMonitorEventArgs(printerName));
                                monitoredPrinters.Add(printerName);
                            }
                            catch (Exception exception)
                            {
                                Log.ReportError(
                                    "[PrintQueueMonitor.EnablePrintJobMonitoring] An error occurred while raising the OnStartMonitoringQueue event: {0}", 
                                    exception.Message);

                                Log.ReportException(exception);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.ReportError("[PrintQueueMonitor.EnablePrintJobMonitoring] Error: Failed to mark the queue '{0}' as Tracked.  {1}", printerName, exception.Message);

                    Log.ReportException(exception);
                }
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Example: counts 1 to 4 skip the refresh, count 5 refreshes the event handle, then 10, 15
        /// and so on; the queue scan runs on every tick.
        /// </summary>
        protected override void OnPollTimer(object state)
        {
            // refresh event monitoring every 5 loop cycles
            if ((++refreshEventMonitoringCount % RefreshEventMonitoringInterval) == 0)
            {
                RefreshEventMonitoring();
            }

            // examine all queues for new jobs
            RefreshQueueMonitoring(false);
        }

        /// <summary>
        /// An add notification passes true, which makes every queue that needs KeepPrintedJobs
        /// turned on during this pass wait two seconds, not only the new queue.
        /// </summary>
        private void OnQueueChangeMonitorPrinterChange(object sender, ElteLix.Library.PrinterChangeEventArgs e)
        {
            // refresh the queue monitoring, adding some extra delay if a newly added printer is detected
            RefreshQueueMonitoring(((int)e.Changes & (int)ElteLix.Library.PrinterChanges.Add) != 0);
        }

        /// <summary>
        /// Handlers are invoked asynchronously.
        /// </summary>
        protected virtual void OnStartMonitoringQueue(QueueMonitorEventArgs e)
        {
            EventHelper.InvokeAsync(this.StartMonitoringQueue, this, e);
        }

        protected virtual void OnStopMonitoringQueue(QueueMonitorEventArgs e)
        {
            EventHelper.InvokeAsync(this.StopMonitoringQueue, this, e);
        }

        #endregion

        #region Internal members

        /// <summary>
        /// Called on every fifth poll and by Profiler after a spooler restart; the lock keeps it
        /// from overlapping Disable or Dispose.
        /// </summary>
        public void RefreshEventMonitoring()
        {
            // reset notification handle
            lock (queueChangeMonitor)
            {
                queueChangeMonitor.RefreshMonitoring();
            }
        }

        /// <summary>
        /// Decides in one pass which queues to enable and which to stop. Queues failing
        /// ShouldMonitorQueue and tracked names the provider no longer lists are collected first,
        /// then stopped after the scan.
        /// </summary>
        private void RefreshQueueMonitoring(bool newlyAddedPrinter)
        {
            Dictionary<string, PrinterInformation> printersToStopMonitoring = new Dictionary<string, PrinterInformation>();

            // check queues for job retention
            List<string> printerList = new List<string>();

            foreach (PrinterInformation printerInfo in printerProvider.GetPrinters())
            {
                // The flag is re-read for each printer, so disabling partway through a pass stops
                // further enabling.
                bool monitoringCopy = false;
                lock (monitoringLock)
                {
                    monitoringCopy = monitoring;
                }

                if (monitoringCopy)
                {
                    // Excluded queues are stored with their info so that their attributes can be
                    // reset below.
                    if (!ShouldMonitorQueue(printerInfo))
                    {
                        // don't monitor this queue
                        printersToStopMonitoring[printerInfo.QualifiedPrinterName] = printerInfo;
                    }
                    else
                    {
                        // monitor this queue
                        EnablePrintJobMonitoring(printerInfo, newlyAddedPrinter);
                    }
                }

                // Every listed name is recorded whatever the flag says, because the check below
                // needs the full set of existing printers.
                printerList.Add(printerInfo.QualifiedPrinterName);
            }

            // check monitored queues if they are missing from the print queue collection
            lock (monitoredPrinters)
            {
                foreach (string printer in monitoredPrinters)
                {
                    // A tracked name that is missing from the provider list is stored with null
                    // info, meaning the queue was deleted.
                    if ((Utilities.FindIndexCaseInsensitive(printerList, printer) < 0) &&
                        (!printersToStopMonitoring.ContainsKey(printer)))
                    {
                        printersToStopMonitoring[printer] = null;
                    }
                }
            }

            // turn off monitoring on these queues
            foreach (KeyValuePair<string, PrinterInformation> pair in printersToStopMonitoring)
            {
                // For a queue that was never tracked this does nothing beyond the name check.
                DisablePrintJobMonitoring(pair.Key);

                // only printers that still exist have printer info
                if (pair.Value != null)
                {
                    // This runs on every pass for each excluded queue. For one with no saved
                    // attributes, force clears both KeepPrintedJobs and DoNotSaveJobs.
                    DisablePrintQueueMonitoring(pair.Value, true);
                }
            }
        }

        /// <summary>
        /// The checks run in order: terminal server attribute, popup port name, secure port, then
        /// MobilePrint port. Any exception while checking ports counts as monitorable, so the
        /// method returns true.
        /// </summary>
        private static bool ShouldMonitorQueue(PrinterInformation printerInfo)
        {
            // Not monitoring the Windows terminal server printers.
            if ((int) PrinterAttributes.TSPrinter == ((int) printerInfo.Attributes & (int) PrinterAttributes.TSPrinter))
            {
                Log.ReportWarning("[PrintQueueMonitor.ShouldMonitorQueue] Not monitoring '{0}' because it is a terminal server queue.", printerInfo.QualifiedPrinterName);
                return false;
            }

            try
            {
                // Not monitoring popup printers
                if (printerInfo.PortNames != null
                    && printerInfo.PortNames.Any(name => String.CompareOrdinal(name, "EvritroPopupPort") == 0))
                {
                    Log.ReportInfo("[PrintQueueMonitor.ShouldMonitorQueue] Not monitoring '{0}' because it is a Evritro Popup queue.", printerInfo.QualifiedPrinterName);
                    return false;
                }

                // Not monitoring secure printer ports
                using (XcvPrinterPort port = printerInfo.OpenXcvPort())
                {
                    // check if the port is a secure port
                    try
                    {
                        // A failure of IsSecurePort alone is ignored, and the MobilePrint check
                        // still runs.
                        if (port.IsSecurePort())
                        {
                            Log.ReportInfo("[PrintQueueMonitor.ShouldMonitorQueue] Not monitoring '{0}' because it is a secure queue.", printerInfo.QualifiedPrinterName);
                            return false;
                        }
                    }
                    catch
                    {
                        // Fall through
                    }

                    // Not monitoring MobilePrint printer ports
                    if (port.IsMobilePrintPort())
                    {
                        Log.ReportInfo("[PrintQueueMonitor.ShouldMonitorQueue] Not monitoring '{0}' because it is a MobilePrint queue.",
                            printerInfo.QualifiedPrinterName);
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore the error and monitor the queue
            }

            return true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets whether or not the print queues are being actively monitored.
        /// </summary>
        public bool Monitoring
        {
            // Read without taking monitoringLock.
            get { return this.monitoring; }
        }

        #endregion

    }
}
