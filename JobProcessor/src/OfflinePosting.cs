/*
 * Stores each job as a JSON file named after its identifier in the configured offline folder, and
 * later posts those files to the server in batches. AddJob writes a file and clears the cached
 * batch. Pump repeatedly reads a batch of the oldest valid files, posts it, and deletes the files
 * when the post succeeds or the server rejects it. Pump stops at the first batch that fails for
 * any other reason. A static flag lets only one Pump run at a time, and the static lastJobBatch
 * keeps a failed batch in memory so the next Pump retries the same jobs without reading the folder
 * again.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Collections.Generic;

using ElteLix.Library;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Job offline posting is used to store jobs in a folder on disk and post them later.
    /// The typical use is when the internet connection or the backend service is offline while the jobs needs to be stored.
    /// </summary>
    internal static class OfflinePosting
    {
        private const string fileExtension = ".dat";
        /// <summary>
        /// This is 1 while a Pump is running. It is changed only through Interlocked.
        /// </summary>
        private static int processing = 0;
        /// <summary>
        /// This holds the batch that is waiting to be posted. It is null when the folder must be
        /// read again: at start, after a batch is deleted, and after a job is added.
        /// </summary>
        private static Job[] lastJobBatch = null;

        /// <summary>
        /// It returns null when another Pump is already running. It returns true when no offline
        /// jobs remain. It returns false when a batch could not be posted or an exception was
        /// thrown.
        /// </summary>
        public static bool? Pump()
        {
            if (Interlocked.CompareExchange(ref processing, 1, 0) == 0)
            {
                Logger.LogVerbose("[OfflinePosting.Pump] Searching for offline jobs...");
                try
                {
                    Job[] jobs;
                    // The loop ends when GetOfflineJobs finds no valid files, which includes a
                    // missing folder.
                    while ((jobs = GetLastBatch()).Length > 0)
                    {
                        var jobsRejected = false;
                        // Batches the server rejects with an HTTP error below 500 are deleted as well, so
                        // one bad batch cannot block the queue forever.
                        if (PostOfflineJobs(jobs, ref jobsRejected) || jobsRejected)
                        {
                            DeleteOfflineJobs(jobs);
                            // Clearing the cached batch forces the next pass to read the folder
                            // again, so the next oldest files are picked up.
                            lastJobBatch = null;
                        }
                        else
                        {
                            // pumping has to stop here for better chance when all jobs get posted
                            return false;
                        }
                    }
                    return true;
                }
                catch (System.Exception e) 
                {
                    Logger.LogError("[OfflinePosting.Pump] Error in pumping offline jobs: {0}", e.Message);
                    return false;
                }
                finally
                {
                    Interlocked.Exchange(ref processing, 0);
                }
            }
            return null;
        }

        /// <summary>
        /// The file is named after the job identifier, so storing the same identifier again writes
        /// to the same file.
        /// </summary>
        public static bool AddJob(Job job)
        {
            var offlineJobPath = LocalConfig.Current.OfflineJobsPath;
            var fileName = Path.Combine(offlineJobPath, job.Identifier + fileExtension);
            string lastError = null;
            // There are four attempts with 200 ms pauses between them, so at most 600 ms is spent
            // waiting before the method gives up.
            for (var k = 0; k < 4; k++) // 4 attempts of the file save operation
            {
                if (k > 0)
                    Thread.Sleep(200); // wait before retrying if this isn't the first attempt
                try
                {
                    // The folder is checked on every attempt, so a folder removed between attempts
                    // is created again.
                    if (!Directory.Exists(LocalConfig.Current.OfflineJobsPath))
                        Directory.CreateDirectory(LocalConfig.Current.OfflineJobsPath);

                    Utilities.JsonWriteToFile(fileName, job, true);

                    Logger.Log("[OfflinePosting.AddJob] Job added to offline store as '{0}'", fileName);
                    // Clearing the cached batch lets the next Pump see the new file.
                    lastJobBatch = null;
                    return true;
                }
                catch (System.Exception e)
                {
                    lastError = e.Message;
                }
            }
            Logger.LogError("[OfflinePosting.AddJob] Failed to add job after retries, last error: {0}", lastError);
            return false;
        }

        private static Job[] GetLastBatch()
        {
            // A new read from disk happens only when no batch is cached.
            lastJobBatch = lastJobBatch ?? GetOfflineJobs();
            return lastJobBatch;
        }

        private static Job[] GetOfflineJobs()
        {
            var batchSize = LocalConfig.Current.MaxBatchSize;
            if (!Directory.Exists(LocalConfig.Current.OfflineJobsPath))
                return new Job[0];

            // Files are ordered oldest first by creation time, so the earliest stored jobs are
            // posted first.
            var fileNames =
                (from file in new DirectoryInfo(LocalConfig.Current.OfflineJobsPath).GetFiles("*" + fileExtension)
                orderby file.CreationTimeUtc
                select file.FullName)
                .ToArray();

            var jobs = new List<Job>();
            var now = System.DateTime.UtcNow;
            foreach (var fileName in fileNames)
            {
                try
                {
                    var job = Utilities.JsonReadFromFile<Job>(fileName);
                    // The identifier must match the file name, ignoring case. DeleteOfflineJobs
                    // later rebuilds each path from the identifier alone and relies on this match.
                    if (string.Compare(job.Identifier.ToString(), Path.GetFileNameWithoutExtension(fileName), System.StringComparison.OrdinalIgnoreCase) != 0)
                        throw new System.Exception("Job Id does not match the filename.");
                    // Any file that fails to parse, fails the name check or was submitted more
                    // than 100 days ago is deleted and does not count toward the batch.
                    if (now - job.SubmittedTime > System.TimeSpan.FromDays(100))
                        throw new System.Exception("Job submission time is too old.");
                    jobs.Add(job);
                }
                catch (System.Exception ex)
                {
                    Logger.LogError("[OfflinePosting.GetOfflineJobs] Failed to read file '{0}' with error '{1}'. Remove the file.", fileName, ex.Message);
                    DeleteFileNoThrow(fileName);
                }
                // This check runs after every file. With a MaxBatchSize of zero or less, at most
                // one file is read per batch.
                if (jobs.Count >= batchSize)
                    break;
            }
            return jobs.ToArray();
        }

        private static bool PostOfflineJobs(Job[] jobs, ref bool jobsRejected)
        {
            try
            {
                JobPosting.PostJobBatch(jobs);
                Logger.Log("[OfflinePosting.PostOfflineJobs] Successfully post {0} jobs to the server", jobs.Length);
                return true;
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.ProtocolError
                && (int)((e.Response as HttpWebResponse)?.StatusCode ?? 0) < 500)
            {
                Logger.LogError("[OfflinePosting.PostOfflineJobs] Server rejected the batch ({0} jobs): {1}", jobs.Length, e.Message);
                jobsRejected = true;
            }
            catch (System.Exception e)
            {
                Logger.LogWarning("[OfflinePosting.PostOfflineJobs] Failed posting {0} jobs, will retry later. Error:{1}", jobs.Length, e.Message);
            }
            return false;
        }

        private static void DeleteOfflineJobs(Job[] jobs)
        {
            // Deletion failures are only logged, so a file that could not be deleted is read again
            // on a later pass.
            foreach (var job in jobs)
                DeleteFileNoThrow(Path.Combine(LocalConfig.Current.OfflineJobsPath, job.Identifier + fileExtension));
        }

        private static void DeleteFileNoThrow(string fullpath)
        {
            try
            {
                File.Delete(fullpath);
                Logger.LogVerbose("[OfflinePosting.DeleteFileNoThrow] File deleted - {0}", fullpath);
            }
            catch (System.Exception e)
            {
                Logger.LogWarning("[OfflinePosting.DeleteFileNoThrow] Cannot delete file '{0}': {1}", fullpath, e.Message);
            }
        }
    }
}
