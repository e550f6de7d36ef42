using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.Library;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using static ElteLix.Library.StringResources;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Utility class to flush offline jobs in batch of offline jobs folder to server if any
    /// </summary>
    internal static class OfflinePosting
    {
        private const string fileExtension = ".dat";
        /// <summary>
        /// This is a flag set to one when the thread has already started to process the queue
        /// </summary>
        private static int processing = 0;

        private static Job[] lastJobBatch = null;

        /// <summary>
        /// Pump the offline jobs if there is any, returns null if there isn't still any pending
        /// offline job
        /// </summary>
        /// <returns>True if there are offline jobs and false if the pump has now no
        /// more pending offline jobs and null for interrupt</returns>
        public static bool? Pump()
        {
            bool? result = true;

            // Check in a lock-free way whether the pump is already running.
            if (Interlocked.CompareExchange(ref processing, 1, 0) != 0)
                return null;
            try
            {
                // Look through the list of job names.
                var jobs = Interlocked.CompareExchange(ref lastJobBatch, null, null) ?? GetLastBatch();

                Interlocked.Exchange(ref lastJobBatch, jobs);

                // Post them.
                var jobsRejected = false;
                if (jobs != null)
                {
                    var success = false;
                    try
                    {
                        success = PostOfflineJobs(jobs, ref jobsRejected);
                    }
                    finally
                    {
                        if (success)
                        {
                            DeleteOfflineJobs(jobs);
                            Interlocked.Exchange(ref lastJobBatch, null);
                        }
                    }

                    if (jobsRejected)
                        result = false;
                }

                result = false;

                // Get a new batch.
                jobs = GetLastBatch();
                if (jobs != null)
                {
                    Interlocked.Exchange(ref lastJobBatch, jobs);

                    /* If there were jobs rejected
                     * report it's done pumping! ... otherwise the windows agent stays stuck. */
                    if (jobsRejected)
                        result = false;
                    else
                        result = null;
                }

                return result;
            }
            finally
            {
                Interlocked.Exchange(ref processing, 0);
            }
        }

        public static bool AddJob(Job job)
        {
            // Set the mime data as saved file, this retains the size as well and does not get stored on the modal
            job.PageStream?.CleanupMimeData();

            string jobPath = Path.Combine(LocalConfig.Current.OfflineJobsPath, Path.ChangeExtension(Path.GetRandomFileName(), ".dat"));
            DataContractHelper.WriteToFile(job, jobPath);

            Interlocked.Exchange(ref lastJobBatch, null);

            return true;
        }

        private static Job[] GetLastBatch()
        {
            // Look through the offline jobs directory.
            var names = GetOfflineJobs();
            if (names.Length <= 0)
            {
                return null;
            }

            var jobs = new List<Job>(names.Take(LocalConfig.Current.MaxBatchSize));
            if (jobs.Count <= 0)
            {
                return null;
            }

            Log.ReportVerbose(_("[OfflinePosting.GetLastBatch] Flushing {0} offline jobs"),
                jobs.Count);

            return jobs.ToArray();
        }

        /// <summary>
        /// Get a list of offline job files from temp store ordered by their
        /// creation time so that if there is an error the same job isn't 
        /// attempted agaian.
        /// </summary>
        private static Job[] GetOfflineJobs()
        {
            var jobsIndexPath = LocalConfig.Current.OfflineJobsPath;

            if (Directory.Exists(jobsIndexPath) == false)
            {
                return (new Job[] { });
            }

            var directory = new DirectoryInfo(jobsIndexPath);

            var files = directory.GetFiles("*" + fileExtension).OrderBy(f => f.CreationTimeUtc).Select(f => f.Name);

            var jobList = new List<Job>();

            foreach (string fileName in files)
            {
                var path = Path.Combine(LocalConfig.Current.OfflineJobsPath, fileName);
                var job = DataContractHelper.ReadFromFile<Job>(path) ?? new Job();
                {
                    job.LocalPath = path;
                    jobList.Add(job);
                }
            }

            return jobList.ToArray();
        }

        /// <summary>
        /// Attempt to post the offline jobs to the server.
        /// </summary>
        /// <param name="jobs">Jobs to post.</param>
        /// <param name="jobsRejected">A flag indicating whether some jobs have been rejected.</param>
        /// <returns>True of success, false on rejections.</returns>
        private static bool PostOfflineJobs(Job[] jobs, ref bool jobsRejected)
        {
            try
            {
                Log.ReportVerbose("offline print debug v2  - (4)");
                var rejected = LocalConfig.Current.PostOfflineJobs(jobs);
                if (0 < rejected.Length)
                {
                    jobsRejected = true;
                    DeleteOfflineJobs(rejected);
                    Log.ReportVerbose("offline print debug v2  - (4-1)");
                    return true;
                }

                Log.ReportVerbose("offline print debug v2  - (5)");
                return true;
            }
            catch (CommunicationException ce)
            {
                Log.ReportError(ce.Message);

                Log.ReportVerbose("offline print debug v2  - (6)");
                return false;

            }
            catch (Exception e)
            {
                Log.ReportWarning(e.Message);
                jobsRejected = true;
                
                Log.ReportVerbose("offline print debug v2  - (7)");
                return true;
            }
        }

        /// <summary>
        /// Delete the offline jobs from the local offline queue.
        /// </summary>
        /// <param name="jobs">Jobs to delete.</param>
        private static void DeleteOfflineJobs(Job[] jobs)
        {
            foreach (var job in jobs)
            {
                Log.ReportVerbose("[DeleteOfflineJobs] " + job.ToString());
                DeleteFileNoThrow(job.LocalPath);
            }
        }

        /// <summary>
        /// Delete the specified file without throwing any exception.
        /// </summary>
        /// <param name="fullpath">The full path to the file to delete.</param>
        private static void DeleteFileNoThrow(string fullpath)
        {
            try
            {
                File.SetAttributes(fullpath, FileAttributes.Normal);
                File.Delete(fullpath);
            }
            catch(Exception e)
            {
                Log.ReportWarning(e.Message);
            }
        }
    }
}
