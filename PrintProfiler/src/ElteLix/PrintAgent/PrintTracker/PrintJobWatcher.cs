/*
 * Watches a set of print queues, tracks a per-job state record for every job it sees, raises
 * NewPrintJob when a job reaches a printed status, and deletes jobs from the spooler once
 * processing succeeds, fails too often, or the job looks stalled. Two paths feed the shared
 * job-state dictionaries: a periodic poll that pages through each queue, and printer change
 * notifications for job status that mark deletions and inspect printed jobs right away. Queue
 * names are keyed in upper case in both activeJobs and queueInfoLocks, so every lookup must
 * upper-case the same way. AddWatchedQueues must run before polling or notifications have anything
 * to work on, and RemoveWatchedQueues tears down the same per-queue entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using ElteLix.Library;
using ElteLix.PrintAgent.PrintTracker.Resources;

namespace ElteLix.PrintAgent.PrintTracker
{
    internal class PrintJobWatcher : PollingMonitor
    {
        /// <summary>
        /// Per-job bookkeeping kept between polls; callers lock the owning per-queue dictionary
        /// before reading or changing its properties.
        /// </summary>
        private class JobState
        {
            /// <summary>
            /// Identity of the record; Equals and GetHashCode use only this value, not the queue or
            /// the mutable counters.
            /// </summary>
            private int jobId;

            public JobState(int jobId, PrintJobStatus originalStatus)
            {
                this.jobId = jobId;
                this.LastStatus = originalStatus;
            }

            /// <summary>
            /// Set either when this watcher deletes the job itself (DeleteJob) or when a change
            /// notification reports a deletion or pending deletion (SignalJobDeletion).
            /// </summary>
            public bool Deleted { get; set; }

            /// <summary>
            /// Raised by PrintJobProcessedWithErrors; once it reaches MaxPrintJobProcessingFailures
            /// the job is deleted from the spooler.
            /// </summary>
            public int FailureCount { get; set; }

            public PrintJobStatus LastStatus { get; set; }

            public int LastStatusCount { get; set; }

            /// <summary>
            /// Incremented on every RemoveOldPrintJobs pass and not reset in this class, so from
            /// the second pass on (MaxRemoveJobGraceCount is 2) the job is checked for removal on
            /// every poll.
            /// </summary>
            public int RemoveJobGraceCount { get; set; }

            /// <summary>
            /// Two records are equal when their job IDs match, even if they came from different
            /// queues.
            /// </summary>
            public override bool Equals(object obj)
            {
                JobState js = obj as JobState;
                return js != null && (js.jobId == this.jobId);
            }

            public override int GetHashCode()
            {
                return this.jobId.GetHashCode();
            }
        }

        /// <summary>
        /// Upper-cased queue name to job ID to state; a queue's inner dictionary is created lazily
        /// by the first poll or notification and dropped by RemoveWatchedQueues.
        /// </summary>
        private Dictionary<string, Dictionary<int, JobState>> activeJobs;
        private PrinterChangeMonitor printerChangeMonitor;
        /// <summary>
        /// One lock object per watched queue, keyed by upper-cased name; it serializes spooler
        /// calls for that queue, and its absence tells callers the queue is no longer watched.
        /// </summary>
        private Dictionary<string, object> queueInfoLocks;
        /// <summary>
        /// Counts calls to the polling EnumeratePrintJobs so notification monitoring is refreshed
        /// on every fifth poll.
        /// </summary>
        private int refreshEventMonitoringCount = 0;
        /// <summary>
        /// Status values that mark a job as stalled, keyed by a label used only in log output;
        /// empty unless callers fill it through StalledJobPurgeStates.
        /// </summary>
        private IDictionary<string, PrintJobStatus> stalledJobPurgeStates;
        /// <summary>
        /// Queue names in the casing the caller gave; it is copied under its own lock before
        /// iteration so spooler work runs without holding it.
        /// </summary>
        private List<string> watchedQueues;

        /// <summary>
        /// Defaults: five failed processing attempts before a job is dropped, two polls of grace
        /// before old entries are checked, stall checks every third unchanged poll, and a
        /// notification refresh every fifth poll.
        /// </summary>
        private const int DefaultMaxPrintJobProcessingFailures = 5;
        private const int MaxRemoveJobGraceCount = 2;
        private const int DefaultStalledJobCheckInterval = 3;
        private const int RefreshEventMonitoringInterval = 5;

        private int maxPrintJobProcessingFailures = DefaultMaxPrintJobProcessingFailures;
        private int stalledJobCheckInterval = DefaultStalledJobCheckInterval;

        public event EventHandler<PrintJobEventArgs> NewPrintJob;

        /// <summary>
        /// Subscribes to status-change notifications now, but nothing is monitored and no timer
        /// starts until AddWatchedQueues is called.
        /// </summary>
        public PrintJobWatcher(TimeSpan defaultPollPeriod):base(defaultPollPeriod)
        {
            this.activeJobs = new Dictionary<string, Dictionary<int, JobState>>();
            this.watchedQueues = new List<string>();

            this.printerChangeMonitor = new PrinterChangeMonitor();
            this.printerChangeMonitor.PrintJobInformationChange +=
                this.OnPrinterChangeMonitorPrintJobInformationChange;

            this.queueInfoLocks = new Dictionary<string, object>();

            this.stalledJobPurgeStates = new Dictionary<string, PrintJobStatus>();
        }


        public int MaxPrintJobProcessingFailures
        {
            get { return this.maxPrintJobProcessingFailures; }
            set { this.maxPrintJobProcessingFailures = value; }
        }

        public int StalledJobCheckInterval
        {
            get { return this.stalledJobCheckInterval; }
            set { this.stalledJobCheckInterval = value; }
        }

        /// <summary>
        /// The dictionary itself is returned, so callers add or remove stall states directly;
        /// CheckStalledJob reads it on each stall check.
        /// </summary>
        public IDictionary<string, PrintJobStatus> StalledJobPurgeStates
        {
            get { return this.stalledJobPurgeStates; }
        }

        /// <summary>
        /// For each name: validate, subscribe to add/delete job notifications with the Status
        /// field, record the name, and create its lock; the timer starts once after the loop. Names
        /// are not checked for duplicates, so a name added twice is polled twice per cycle.
        /// </summary>
        public void AddWatchedQueues(params string[] queueNames)
        {
            lock (this.watchedQueues)
            {
                foreach (string qn in queueNames)
                {
                    Log.ReportDebug(Log.DetailMedium, "[PrintJobWatcher.AddWatchedQueues] Adding queue '{0}'.", qn);

                    // Throws for an invalid printer or one without KeepPrintedJobs; names already
                    // handled earlier in the same call stay registered, and the StartTimer call
                    // below is not reached.
                    ValidateWatchedQueue(qn);

                    // Monitor the queue for new print jobs and job deletions.
                    // If a job is deleted after print, the job will be removed implicitly when the change notifications are
                    // disabled in the RemoveWatchedQueues method.
                    this.printerChangeMonitor.StartMonitoringPrinter(
                        qn,
                        PrinterChanges.AddJob | PrinterChanges.DeleteJob,
                        null,
                        new JobNotifyField[] { JobNotifyField.Status });

                    this.watchedQueues.Add(qn);

                    // For thread safe access to the job status for the queue, create a lock.  Do NOT use a key of 'qn' here because it
                    // could be a case-varied version of the queue name.
                    lock (this.queueInfoLocks)
                    {
                        this.queueInfoLocks[qn.ToUpper(CultureInfo.CurrentCulture)] = new object();
                    }
                }

                // Single start outside the loop.
                if (this.watchedQueues.Count > 0)
                {                   
                    this.StartTimer(null);
                }
            }
        }

        /// <summary>
        /// True only when the Deleted bit is set, whatever other bits accompany it.
        /// </summary>
        private static bool CheckJobDeletedStatus(PrintJobStatus status)
        {
            return ((((uint)status) & (uint)(PrintJobStatus.Deleted))
                == ((uint)(PrintJobStatus.Deleted)));
        }

        /// <summary>
        /// True when either the Deleted or the DeletionPending bit is set.
        /// </summary>
        private static bool CheckJobDeletedOrPendingDeletionStatus(PrintJobStatus status)
        {
            return ((((uint)status) & ((uint)(PrintJobStatus.Deleted | PrintJobStatus.DeletionPending)))
                != 0);
        }

        /// <summary>
        /// Uses exact equality, so a status with any extra flag bits is not printed; Complete
        /// counts only while the job is not marked deleted, so a job this watcher deleted is not
        /// reported again.
        /// </summary>
        private static bool CheckJobPrintedStatus(PrintJobStatus status, bool deleted)
        {
            return (((deleted == false) && (PrintJobStatus.Complete == status)) || (PrintJobStatus.Printed == status));
        }

        /// <summary>
        /// Decides whether a job whose status has stayed unchanged for StalledJobCheckInterval
        /// polls should be purged; the caller has already excluded printed statuses.
        /// </summary>
        private bool CheckStalledJob(JobState state, PrintJobInformation jobInfo)
        {
            bool isStalled = false;

            // A job already marked deleted that still reports exactly Complete has outlived its
            // own deletion and is purged again.
            if (state.Deleted && PrintJobStatus.Complete == jobInfo.Status)
            {
                Log.ReportDebug(Log.DetailMedium,
                "[PrintJobWatcher.CheckStalledJob] Job ID {0} for queue '{1}' is being considered a canceled job.",
                jobInfo.JobId,
                jobInfo.PrinterName);
                isStalled = true;
            }
            if (!isStalled)
            {
                // Matches the status exactly against each configured value, so a stall state must
                // name the full status, not one bit of it; the first match wins.
                foreach (KeyValuePair<string, PrintJobStatus> stalledState in this.StalledJobPurgeStates)
                {
                    if (stalledState.Value == jobInfo.Status)
                    {
                        Log.ReportDebug(Log.DetailMedium,
                            "[PrintJobWatcher.CheckStalledJob] Job ID {0} for queue '{1}' is being considered"
                            + " stalled because its status is {2} (0x{2:x}) [{3}].",
                            jobInfo.JobId,
                            jobInfo.PrinterName,
                            stalledState.Value, stalledState.Key);
                        isStalled = true;
                        break;
                    }
                }
            }
            if (!isStalled)
            {
                Log.ReportDebug(Log.DetailMedium,
                "[PrintJobWatcher.CheckStalledJob] Job ID {0} for queue '{1}' has a status of {2} (0x{2:x}),"
                + " which is not recognized as a stalled status.  Ignoring.",
                jobInfo.JobId,
                jobInfo.PrinterName,
                jobInfo.Status);
            }
            return isStalled;
        }

        /// <summary>
        /// Marks the job's state as deleted, then asks the spooler to delete the job under the
        /// queue's info lock; it throws if the queue has no job list or the job has no state
        /// record.
        /// </summary>
        private void DeleteJob(string printerName, int jobId)
        {
            // Call GetQueueInfoLock first thing.
            object queueInfoLock;
            // Checking the lock first means a queue removed by RemoveWatchedQueues only produces a
            // warning, instead of GetQueueJobStateList below throwing for the missing list.
            if (GetQueueInfoLock(printerName, out queueInfoLock) == false)
            {
                Log.ReportWarning(
                    "[PrintJobWatcher.DeleteJob] Job ID {0} for printer '{1}' has been deleted, but the queue is no longer being monitored.",
                    jobId, printerName);
                return;
            }

            // Passing false means a watched queue that has never been polled or notified throws
            // InvalidOperationException here.
            Dictionary<int, JobState> queueJobList = GetQueueJobStateList(printerName, false);
            PrintJobInformation jobInfo;

            lock (queueJobList)
            {
                // Indicate that the job has been deleted before deleting it to claim ownership
                // of the deletion; this allows a refactoring of the data structures without race
                // conditions that could cause a deleted job to be falsely re-detected.
                GetJobStateThrowIfNotFound(queueJobList, jobId).Deleted = true;
            }
            // The job-list lock is released before this one is taken, so the spooler call does not
            // hold the job state locked.
            lock (queueInfoLock)
            {
                if (GetPrintJobInformation(printerName, jobId, true, out jobInfo))
                {
                    jobInfo.Delete();
                }
            }

            Log.ReportDebug(10, "[PrintJobWatcher.DeleteJob] Deleted job ID {0} for printer '{1}' from queue.", jobId, printerName);
        }

        /// <summary>
        /// Removing the queues before disposing the change monitor matters: RemoveWatchedQueues
        /// calls StopMonitoringPrinter, which would fail once the monitor is null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    this.RemoveAllWatchedQueues();
                    if (this.printerChangeMonitor != null)
                    {
                        this.printerChangeMonitor.Dispose();
                        this.printerChangeMonitor = null;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// One polling pass: snapshot the queue names, refresh notifications every fifth pass, then
        /// for each queue enumerate its jobs and prune stale state records.
        /// </summary>
        private void EnumeratePrintJobs()
        {
            string[] queueNames;

            lock (this.watchedQueues)
            {
                queueNames = new string[this.watchedQueues.Count];
                this.watchedQueues.CopyTo(queueNames, 0);
            }

            // Pre-increment means the refresh runs on passes 5, 10, 15 and so on, never on the
            // first.
            if ((++this.refreshEventMonitoringCount % RefreshEventMonitoringInterval) == 0)
            {
                this.RefreshEventMonitoring();
            }

            foreach (string qn in queueNames)
            {
                this.EnumeratePrintJobs(qn, null);
                this.RemoveOldPrintJobs(qn);
            }
        }

        /// <summary>
        /// With jobId null, pages through the whole queue; with a job ID, inspects only that job.
        /// Printed jobs are collected and reported after the loop, and stalled jobs are deleted as
        /// they are found.
        /// </summary>
        private void EnumeratePrintJobs(string queueName, int? jobId)
        {
            if (jobId != null)
            {
                Log.ReportDebug(10, "[PrintJobWatcher.EnumeratePrintJobs] Inspecting print job with ID {0} in queue '{1}'.", jobId.Value, queueName);
            }
            else
            {
                Log.ReportDebug(10, "[PrintJobWatcher.EnumeratePrintJobs] Enumerating print jobs for queue '{0}'.", queueName);
            }

            // Check that the queue is even valid.  If it's invalid, the enumeration below will quickly fail.
            // Checking here rather than in the Catch clause avoids generating a bogus error trace.
            if (!PrinterInformation.IsValidPrinter(queueName))
            {
                Log.ReportWarning("[PrintJobWatcher.EnumeratePrintJobs] The queue '{0}' is not valid.", queueName);
                return;
            }

            // jobsPrinted is filled during paging and raised after the try/catch, so jobs found
            // before a later failure are still reported.
            int offset = 0;
            List<int> jobsPrinted = new List<int>();

            try
            {
                ICollection<PrintJobInformation> jobs;
                // For a single job the loop runs once; otherwise it repeats while a page returns a
                // full 10 jobs.
                do
                {
                    // Fetch all of the jobs we want from the printer.
                    object queueInfoLock = null;
                    // The queue was removed while this enumeration was running, so stop without
                    // touching its state.
                    if (GetQueueInfoLock(queueName, out queueInfoLock) == false)
                    {
                        break;
                    }

                    lock (queueInfoLock)
                    {
                        if (jobId != null)
                        {
                            // If we are looking for a particular job, then it's a simple call.
                            jobs = new List<PrintJobInformation>();
                            PrintJobInformation pji;
                            if (GetPrintJobInformation(queueName, jobId.Value, true, out pji))
                            {
                                jobs.Add(pji);
                            }
                        }
                        else
                        {
                            // We have to enum the jobs in the queue via the offset scheme.
                            jobs = PrintJobInformation.ListPrintJobs(queueName, offset, 10);
                        }
                    }
                    // An empty page makes this step negative, but the loop then ends because fewer
                    // than 10 jobs came back.
                    offset += (jobs.Count - 1);

                    // Created on demand, so the first poll of a queue gets an empty list instead
                    // of an exception.
                    Dictionary<int, JobState> queueJobList = GetQueueJobStateList(queueName, true);

                    // Process each job looking for status changes, etc.
                    foreach (PrintJobInformation jobInfo in jobs)
                    {
                        int testJobId = jobInfo.JobId;
                        bool statusAdded;           // Indicates a job's status has not been seen before.
                        JobState state;
                        int statusCount;
                        int failureCount;
                        bool deleted;

                        lock (queueJobList)
                        {
                            // A new record starts with LastStatus equal to the current status, so
                            // the first poll falls into the increment branch: count 0 becomes 1
                            // and statusCount reads 1, which the printed check below treats as
                            // reportable.
                            state = GetJobStateCreateIfNotFound(queueJobList, testJobId, jobInfo.Status,
                                out statusAdded);

                            // LastStatusCount counts consecutive polls that returned the same
                            // status and is capped at StalledJobCheckInterval. Once it reaches the
                            // interval, it is snapshotted and then reset to 0. With an interval of
                            // 3, an unchanged status reads 1, 2, 3, 1, 2, 3, and the stall check
                            // runs on each 3.
                            if (state.LastStatus != jobInfo.Status)
                            {
                                state.LastStatus = jobInfo.Status;
                                state.LastStatusCount = 1;
                            }
                            else if (state.LastStatusCount < this.StalledJobCheckInterval)
                            {
                                ++state.LastStatusCount;
                            }

                            // Copies are taken inside the lock so the checks below use one
                            // consistent view even if a notification or
                            // PrintJobProcessedWithErrors changes the record meanwhile.
                            failureCount = state.FailureCount;
                            statusCount = state.LastStatusCount;
                            deleted = state.Deleted;

                            if (state.LastStatusCount >= this.StalledJobCheckInterval)
                            {
                                state.LastStatusCount = 0;
                            }
                        }

                        if (CheckJobPrintedStatus(jobInfo.Status, deleted))
                        {
                            // A printed job is reported when its state is new, when its status
                            // count has just started again at 1, or when processing has failed
                            // before. A job that stays printed is therefore reported again every
                            // StalledJobCheckInterval polls until it is deleted.
                            if (statusAdded || (statusCount == 1) || (failureCount > 0))
                            {
                                jobsPrinted.Add(testJobId);
                            }
                        }
                        else if (statusCount >= this.StalledJobCheckInterval)
                        {
                            // Reached only when the status is not printed and has been seen
                            // unchanged for StalledJobCheckInterval polls; with the default 3, a
                            // stuck job is checked on polls 3, 6, 9 and so on.
                            if (CheckStalledJob(state, jobInfo))
                            {
                                Log.ReportWarning(
                                    "[PrintJobWatcher.EnumeratePrintJobs] Deleting apparently stalled job with ID {0} from queue '{1}'.",
                                    testJobId, queueName);

                                // DeleteJob marks the record deleted, so later polls see the job
                                // as deleted while the spooler finishes removing it.
                                this.DeleteJob(queueName, testJobId);
                            }
                        }
                    }
                } while ((!jobId.HasValue) && (jobs.Count == 10));
            }
            catch (Exception e)
            {
                // Errors end this queue's pass only; the polling loop continues with the next
                // queue and RemoveOldPrintJobs still runs.
                Log.ReportError("[PrintJobWatcher.EnumeratePrintJobs] Error: Failed to enumerate print jobs for the queue '{0}'.  {1}", queueName, e.Message);
                Log.ReportException(e);
            }

            // Events are raised outside every lock so handlers can call PrintJobProcessed or
            // PrintJobProcessedWithErrors without deadlocking on the job list.
            foreach (int pj in jobsPrinted)
            {
                this.OnNewPrintJob(new PrintJobEventArgs(queueName, pj));
            }
        }

        /// <summary>
        /// Shared lookup: returns the existing record, creates one when createNew is set
        /// (currentStatus is then required), throws when throwIfNotFound is set, and otherwise
        /// returns null. created is true only when a record was inserted.
        /// </summary>
        private static JobState GetJobState(Dictionary<int, JobState> jobStateList, int jobId,
            PrintJobStatus? currentStatus, bool createNew, bool throwIfNotFound, out bool created)
        {
            if (jobStateList == null)
            {
                throw new ArgumentNullException("jobStateList");
            }

            created = false;

            JobState state = null;

            // Callers usually already hold this lock; Monitor locks are reentrant, so the nested
            // lock does not block.
            lock (jobStateList)
            {
                if (!jobStateList.TryGetValue(jobId, out state))
                {
                    if (createNew)
                    {
                        if (currentStatus == null)
                        {
                            throw new ArgumentNullException("currentStatus");
                        }

                        jobStateList[jobId] = state = new JobState(jobId, currentStatus.Value);
                        created = true;
                    }
                    else if (throwIfNotFound)
                    {
                        throw new InvalidOperationException(
                            string.Format(CultureInfo.CurrentCulture, SR.ErrorNoJobStateForPrintJob, jobId));
                    }
                }
            }
            return state;
        }

        private static JobState GetJobStateCreateIfNotFound(Dictionary<int, JobState> jobStateList, int jobId,
            PrintJobStatus currentStatus, out bool created)
        {
            return GetJobState(jobStateList, jobId, currentStatus, true, false, out created);
        }

        private static JobState GetJobStateNullIfNotFound(Dictionary<int, JobState> jobStateList, int jobId)
        {
            bool created;
            return GetJobState(jobStateList, jobId, null, false, false, out created);
        }

        private static JobState GetJobStateThrowIfNotFound(Dictionary<int, JobState> jobStateList, int jobId)
        {
            bool created;
            return GetJobState(jobStateList, jobId, null, false, true, out created);
        }

        /// <summary>
        /// Turns any exception from the spooler lookup into a false result; logError is passed
        /// through and also controls whether the failure is logged here.
        /// </summary>
        private static bool GetPrintJobInformation(string queueName, int jobId, bool logError,
            out PrintJobInformation jobInfo)
        {
            bool complete = false;
            jobInfo = null;

            try
            {
                jobInfo = PrintJobInformation.GetPrintJobInformation(queueName, jobId, logError);
                complete = true;
            }
            catch (Exception e)
            {
                if (logError)
                {
                    Log.ReportError("[PrintJobWatcher.GetPrintJobInformation] Unable to get print job information for job ID {0} in queue '{1}': {2}",
                        jobId, queueName, e.Message);
                    Log.ReportException(e);
                }
            }

            return complete;
        }

        /// <summary>
        /// Returns false and logs a warning when the queue's lock was removed, which callers treat
        /// as the queue no longer being watched.
        /// </summary>
        private bool GetQueueInfoLock(string queueName, out object infoLock)
        {
            bool complete = false;

            lock (this.queueInfoLocks)
            {
                if (this.queueInfoLocks.TryGetValue(queueName.ToUpper(CultureInfo.CurrentCulture), out infoLock))
                {
                    complete = true;
                }
                else
                {
                    Log.ReportWarning(
                        "[PrintJobWatcher.GetQueueInfoLock] The queue '{0}' is no longer being monitored.", queueName);
                }
            }

            return complete;
        }

        /// <summary>
        /// Returns the job-state dictionary for the upper-cased name; with createNew false, a
        /// missing entry throws InvalidOperationException.
        /// </summary>
        private Dictionary<int, JobState> GetQueueJobStateList(string queueName, bool createNew)
        {
            Dictionary<int, JobState> queueJobList;

            lock (this.activeJobs)
            {
                string key = queueName.ToUpper(CultureInfo.CurrentCulture);

                if (!this.activeJobs.TryGetValue(key, out queueJobList))
                {
                    if (createNew)
                    {
                        this.activeJobs[key] = queueJobList = new Dictionary<int, JobState>();
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            string.Format(CultureInfo.CurrentCulture, SR.ErrorNoJobsRecordedForPrintQueue, queueName));
                    }
                }
            }

            return queueJobList;
        }

        /// <summary>
        /// Logs and hands the event to EventHelper.InvokeAsync with this watcher as sender.
        /// </summary>
        protected virtual void OnNewPrintJob(PrintJobEventArgs e)
        {
            Log.ReportDebug(10, "[PrintJobWatcher.OnNewPrintJob] New print job with ID {0} detected for printer '{1}'.", e.JobId, e.PrinterName);
            EventHelper.InvokeAsync(this.NewPrintJob, this, e);
        }

        /// <summary>
        /// Polling callback from the base monitor; each tick runs one full pass over all watched
        /// queues.
        /// </summary>
        protected override void OnPollTimer(object state)
        {
           this.EnumeratePrintJobs();
        }

        /// <summary>
        /// Handles status-field changes only: records deletions that did not come from this
        /// watcher, inspects printed jobs at once instead of waiting for the next poll, and drops
        /// the state record once the Deleted bit appears.
        /// </summary>
        private void OnPrinterChangeMonitorPrintJobInformationChange(object sender, PrintJobInformationChangeEventArgs e)
        {
            if (JobNotifyField.Status == e.ChangedField)
            {
                // Job status has changed, if it has been marked for deletion set jobadmin 
                // deletion accordingly.

                Dictionary<int, JobState> queueJobList = this.GetQueueJobStateList(e.PrinterName, true);
                // Read under the lock and used afterwards, so the checks below act on a snapshot
                // of the record.
                bool isDeleted = false;
                lock (queueJobList)
                {
                    JobState js = GetJobStateNullIfNotFound(queueJobList, e.JobId);
                    isDeleted = js != null && js.Deleted ? true : false;
                }

                if (isDeleted)
                {
                    Log.ReportDebug(10,
                        "[PrintJobWatcher.OnPrinterChangeMonitorPrintJobInformationChange] Job ID {0} for printer '{1}' has been marked as deleted.",
                        e.JobId, e.PrinterName);
                }

                if (!isDeleted && CheckJobDeletedOrPendingDeletionStatus(e.ChangedInfo.Status))
                {
                    SignalJobDeletion(e.PrinterName, e.JobId, e.ChangedInfo.Status);
                }
                else if (CheckJobPrintedStatus(e.ChangedInfo.Status, isDeleted))
                {
                    // Inspects just this job, which can raise NewPrintJob without waiting for the
                    // timer.
                    this.EnumeratePrintJobs(e.PrinterName, e.JobId);
                }

                // Independent of the branches above: a fully deleted job is first marked by
                // SignalJobDeletion and then removed here in the same notification.
                if (CheckJobDeletedStatus(e.ChangedInfo.Status))
                {
                    this.RemoveJobFromList(e.PrinterName, e.JobId);
                }
            }
        }

        /// <summary>
        /// Called after a job is handled successfully; deletes it from the spooler, and any
        /// failure, including a missing state record, is logged and swallowed.
        /// </summary>
        public void PrintJobProcessed(string printerName, int jobId)
        {
            Log.ReportDebug(10, "[PrintJobWatcher.PrintJobProcessed] Job ID {0} for printer '{1}' has been processed.", jobId, printerName);
            try
            {
                this.DeleteJob(printerName, jobId);
            }
            catch (Exception e)
            {
                Log.ReportError("[PrintJobWatcher.PrintJobProcessed] Error: Failed to delete the print job with ID {0} from the queue '{1}'.  {2}",
                    jobId, printerName, e.Message);
                Log.ReportException(e);
            }
        }

        /// <summary>
        /// Counts a failed processing attempt; below the limit the job stays queued and the next
        /// poll reports it again, and at the limit it is deleted. With the default of 5, the fifth
        /// failure deletes it.
        /// </summary>
        public void PrintJobProcessedWithErrors(string printerName, int jobId)
        {
            Log.ReportDebug(10, "[PrintJobWatcher.PrintJobProcessedWithErrors] Job ID {0} for printer '{1}' has been processed with errors.", jobId, printerName);

            // Unlike PrintJobProcessed, exceptions from these lookups or from DeleteJob reach the
            // caller.
            Dictionary<int, JobState> queueJobList = this.GetQueueJobStateList(printerName, false);
            int failureCount = 0;

            lock (queueJobList)
            {
                JobState state = GetJobStateThrowIfNotFound(queueJobList, jobId);
                failureCount = ++state.FailureCount;
            }

            if (failureCount >= this.MaxPrintJobProcessingFailures)
            {
                Log.ReportWarning(
                    "[PrintJobWatcher.PrintJobProcessedWithErrors] Processing for job ID {0} for printer '{1}' has failed {2} time(s).  The job will be ignored.",
                    jobId, printerName, failureCount);
                this.DeleteJob(printerName, jobId);
            }
        }

        /// <summary>
        /// Does nothing once Dispose has cleared the monitor.
        /// </summary>
        public void RefreshEventMonitoring()
        {
            if (this.printerChangeMonitor != null)
            {
                this.printerChangeMonitor.RefreshMonitoring();
            }
        }

        /// <summary>
        /// Stopping the timer first keeps a new poll from starting while queues are torn down.
        /// </summary>
        public void RemoveAllWatchedQueues()
        {
            this.StopTimer();

            string[] queueNames;

            // A copy is needed because RemoveWatchedQueues removes entries from watchedQueues
            // while iterating over its argument.
            lock (this.watchedQueues)
            {
                queueNames = new string[this.watchedQueues.Count];
                this.watchedQueues.CopyTo(queueNames, 0);
            }

            this.RemoveWatchedQueues(queueNames);
        }

        /// <summary>
        /// Throws InvalidOperationException if the queue has no job list; removing an unknown job
        /// ID does nothing.
        /// </summary>
        private void RemoveJobFromList(string printerName, int jobId)
        {
            Log.ReportDebug(10, "[PrintJobWatcher.RemoveJobFromList] Removing job ID {0} for printer '{1}'.", jobId, printerName);

            Dictionary<int, JobState> queueJobList = this.GetQueueJobStateList(printerName, false);

            lock (queueJobList)
            {
                queueJobList.Remove(jobId);
            }
        }

        /// <summary>
        /// Prunes records whose jobs are gone: after the grace polls, the live spooler status
        /// decides when it can be read, and the recorded Deleted flag decides otherwise.
        /// </summary>
        private void RemoveOldPrintJobs(string printerName)
        {
            Dictionary<int, JobState> queueJobList = this.GetQueueJobStateList(printerName, true);

            lock (queueJobList)
            {
                Log.ReportDebug(10, "[PrintJobWatcher.RemoveOldPrintJobs] {0} job(s) in list for queue '{1}'.", queueJobList.Count, printerName);

                List<int> jobsToRemove = new List<int>();

                foreach (KeyValuePair<int, JobState> kvp in queueJobList)
                {
                    int jobId = kvp.Key;
                    JobState state = kvp.Value;
                    // On the first pass the count becomes 1 and nothing is checked; from the
                    // second pass it is 2 or more and every record is checked.
                    int removeGraceCount = ++state.RemoveJobGraceCount;

                    if (removeGraceCount >= MaxRemoveJobGraceCount)
                    {
                        bool deleted = kvp.Value.Deleted;

                        object queueInfoLock;

                        // Lock order here is job list, then the queueInfoLocks table, then the
                        // queue lock; EnumeratePrintJobs releases the queue lock before taking the
                        // job list, so the two paths never hold them in opposite order.
                        if ((this.GetQueueInfoLock(printerName, out queueInfoLock)))
                        {
                            lock (queueInfoLock)
                            {
                                PrintJobInformation jobInfo;
                                if (GetPrintJobInformation(printerName, jobId, false, out jobInfo))
                                {
                                    deleted = CheckJobDeletedStatus(jobInfo.Status);
                                }
                            }
                        }
                        // If the spooler lookup failed, deleted keeps the recorded flag, so a
                        // record is only removed when the job was marked deleted or the spooler
                        // reports the Deleted bit.
                        if (deleted)
                        {
                            jobsToRemove.Add(jobId);
                        }
                    }
                }

                // Removal happens after the foreach because a Dictionary cannot be changed while
                // it is being enumerated.
                for (int i = 0; i < jobsToRemove.Count; ++i)
                {
                    int jobId = jobsToRemove[i];
                    Log.ReportWarning("[PrintJobWatcher.RemoveOldPrintJobs] Removing old job ID {0} for printer '{1}'.",
                        jobId, printerName);
                    queueJobList.Remove(jobId);
                }
            }
        }

        /// <summary>
        /// Undoes AddWatchedQueues per name: removes it from the list, drops its job states, stops
        /// notifications and deletes its lock, then stops the timer when no queues remain.
        /// </summary>
        public void RemoveWatchedQueues(params string[] queueNames)
        {
            lock (this.watchedQueues)
            {
                foreach (string qn in queueNames)
                {
                    Log.ReportDebug(Log.DetailMedium, "[PrintJobWatcher.RemoveWatchedQueues] Removing queue '{0}'.", qn);

                    // Case-insensitive search, so the name need not match the casing used when it
                    // was added; a name not found is skipped here but its other entries are still
                    // removed.
                    int queueIndex = Utilities.FindIndexCaseInsensitive(this.watchedQueues, qn);
                    if (queueIndex >= 0)
                    {
                        this.watchedQueues.RemoveAt(queueIndex);
                    }

                    string queueNameKey = qn.ToUpper(CultureInfo.CurrentCulture);

                    lock (this.activeJobs)
                    {
                        this.activeJobs.Remove(queueNameKey);
                    }

                    // Stops all types of monitoring.
                    this.printerChangeMonitor.StopMonitoringPrinter(qn);

                    // Removing the lock last makes GetQueueInfoLock fail from now on, which ends
                    // any enumeration or DeleteJob still in progress for this queue.
                    lock (this.queueInfoLocks)
                    {
                        this.queueInfoLocks.Remove(queueNameKey);
                    }
                }
                if (this.watchedQueues.Count == 0)
                {
                    this.StopTimer();
                }
            }
        }

        /// <summary>
        /// Records a deletion reported by a change notification; the record is created if needed,
        /// so a job deleted before its first poll is still known as deleted.
        /// </summary>
        private void SignalJobDeletion(string printerName, int jobId, PrintJobStatus jobStatus)
        {
            Log.ReportDebug(10, "[PrintJobWatcher.SignalJobDeletion] Recording the fact that job ID {0} for printer '{1}' has been deleted.", jobId, printerName);

            Dictionary<int, JobState> queueJobList = this.GetQueueJobStateList(printerName, false);

            // It should be possible to detect the deletion in the queue enum, but this will make the
            // queue enum work much harder because it would have to consider a zero count combined with
            // a certain status to be considered as received no matter how long it stuck around in the
            // status it's in.  We could further limit this to JOB_STATUS_PENDING_DELETION, but the
            // desirability of the new complexity is questionable.
            lock (queueJobList)
            {
                bool created;
                // The record is created with the deletion status as its first status, and Deleted
                // is set in the same locked step.
                GetJobStateCreateIfNotFound(queueJobList, jobId, jobStatus, out created).Deleted = true;
                Log.ReportDebug(10,
                    "[PrintJobWatcher.SignalJobDeletion] Job ID {0} for printer '{1}' was deleted manually.",
                    jobId,
                    printerName);
            }
        }

        /// <summary>
        /// Rejects invalid printers and any printer without KeepPrintedJobs, so printed jobs stay
        /// in the queue where polling can see their printed status until this watcher deletes them.
        /// </summary>
        private static void ValidateWatchedQueue(string queueName)
        {
            if (!PrinterInformation.IsValidPrinter(queueName))
            {
                throw new InvalidOperationException(
                    string.Format(CultureInfo.CurrentCulture, SR.ErrorInvalidPrinter, queueName));
            }

            PrinterInformation pi = PrinterInformation.GetPrinterInformation(queueName);
            // The attribute check requires the KeepPrintedJobs bit itself; other attribute bits
            // are ignored.
            if ((((uint)pi.Attributes) & ((uint)PrinterAttributes.KeepPrintedJobs)) !=
                ((uint)(PrinterAttributes.KeepPrintedJobs)))
            {
                throw new PSException(
                    string.Format(CultureInfo.CurrentCulture, SR.ErrorKeepPrintedJobsNotSet, queueName));
            }
        }
    }
}
