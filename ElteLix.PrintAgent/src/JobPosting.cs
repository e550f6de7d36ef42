/*
 * Sends print jobs from the agent to the secure print service and works through two on-disk
 * backlogs. PostJob fills in defaults for protection and submitter, then picks the destination
 * from the job log option for the job's protocol. PostSavedJobs reads pending job files one at a
 * time, posts each through PostJob and deletes it, and stops when the job store exceeds its
 * configured size. PostOfflineJobs uploads the first listed offline job file to the beacon service
 * and then drops it from the list. A separate pair of methods builds a server URL by filling in
 * variables from a local web service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.PrintAgent
{
    using Contracts;

    public static class JobPosting
    {
        /// <summary>
        /// RetryScheduled is PostJob's starting value, and it is returned when no supported log
        /// option applies.
        /// </summary>
        public enum Status
        {
            Succeeded = 0,
            RejectedByServer = 1,
            RetryScheduled = 2,
        }

        public static Status PostJob(Job job)
        {
            var result = Status.RetryScheduled;

            // Only a job that arrives without protection gets the defaults and trimming; a job
            // that already carries protection is posted as it is.
            if(job.InformationProtection is null)
            {
                job.InformationProtection = Agent.Settings.InformationProtection ?? new AgentSettings.InformationProtection();
                new JobTrimmer(job.InformationProtection, Agent.Settings.PreferencesGET.TrimJobInformation).Trim(job);
            }

            if(job.Submitter is null)
            {
                // An unset submitter falls back to the job's user.
                job.Submitter = job.User;
            }

            // Only LocalServer is handled; any other option is logged and leaves RetryScheduled.
            // Exceptions thrown while posting are not caught here.
            switch(Agent.Settings.GetJobLogOption(job.Protocol))
            {

                case AgentSettings.JobLogOption.LocalServer:
                {
                    // A false result from the secure print service is reported as
                    // RejectedByServer.
                    result = PostJobToSecurePrintService(job) ? Status.Succeeded : Status.RejectedByServer;
                    break;
                }
                default:
                {
                    Logger.LogError("The specified JobLogOption for JobType '{0}' specifies an undefined or unsupported JobLogOption.", job.Protocol);
                    break;
                }
            }

            return result;
        }

        public static void PostJobBatch(IEnumerable<Job> jobs)
        {
            // The loop runs inside the action given to Agent.Post, and each status PostJob returns
            // is discarded.
            Agent.Post(() =>
            {
                foreach(Job j in jobs)
                {
                    PostJob(j);
                }
            });
        }

        public static bool PostOfflineJobs()
        {
            string path;
            PostStatus res;

            // The lock covers only reading the head of the list; it is released during the upload
            // and taken again for the removal.
            lock(Agent.Settings.NotificationSettings)
            {
                if(Agent.Settings.NotificationSettings.OfflineJobs is null || Agent.Settings.NotificationSettings.OfflineJobs.Count == 0)
                {
                    return false;
                }

                path = Agent.Settings.NotificationSettings.OfflineJobs[0];
            }

            var details = new UploadRequestDetails 
            {
                IsOfflineJob = true,
                HostMachineName = Agent.Hostname,
            };

            FileStream outputStream = null;
            try
            {
                long bytesPosted;
                using(BeaconHelper beaconHelper = BeaconHelper.Create())
                {
                    IBeaconService beaconService = beaconHelper.BeaconService;

                    // make a copy of our file so that we don't lose it if the upload masks an IO error...
                    string tempFile = Path.ChangeExtension(path, ".dat");

                    // An existing copy is overwritten; for example, jobs.bin is copied to jobs.dat
                    // beside it. Only the copy is opened for upload, so the original survives an
                    // upload that breaks off.
                    File.Copy(path, tempFile, true);

                    // DeleteOnClose removes the temporary copy when the stream closes, either here
                    // on success or in the finally block after a failure; FileShare.None keeps
                    // other openers out in the meantime.
                    outputStream = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.None, 16*1024, FileOptions.DeleteOnClose);

                    res = beaconService.UploadFile(details, outputStream);

                    // Length is read before Close, because a closed FileStream can no longer
                    // report it.
                    bytesPosted = outputStream.Length;
                    outputStream.Close();
                    outputStream = null; // the file is deleted.
                }

                // Any returned status, Ok or not, uses up the entry: the list entry and the
                // original file are both removed below, so a rejected file is not retried.
                if(res == PostStatus.Ok)
                {
                    Logger.Log("Offline job data for {0} bytes uploaded from file '{1}'", bytesPosted, path);
                }
                else
                {
                    Logger.Log("Server rejected or error processing offline job data file '{0}'. The file will not be retried.", path);
                }

                lock(Agent.Settings.NotificationSettings)
                {
                    Agent.Settings.NotificationSettings.OfflineJobs.RemoveAt(0);
                }

                try
                {
                    File.Delete(path);
                }
                catch(Exception ex)
                {
                    Logger.LogError(ex, "Error deleting offline job file '{0}'", path);
                }

                // true means one entry was taken off the list, whatever the server replied.
                return true;
            }
            catch(Exception ex) when (ex is IOException || ex is WebException || ex is UploadRequestDetails.BadMachineNameException)
            {
                // On this exception or any other, the entry stays first in the list and the
                // original file is kept, so a later call tries the same file again.
                Logger.LogError(ex, "Errors raised attempting to post offline job data file '{0}' (permissions or connectivity issues?)", path);
            }
            catch(Exception ex)
            {
                Logger.LogError(ex, "Unexpected exception caught while attempting to post offline job data file '{0}'", path);
            }
            finally
            {
                // Runs only when an exception skipped the close above; closing here also deletes
                // the temporary copy.
                if(outputStream != null)
                {
                    outputStream.Close();
                }
            }

            return false;
        }

        public static bool PostUserAssociationToSecurePrintService(Job job, AgentSettings.InformationProtection protection)
        {
            string[] supportedJobTypeForUserAssociation = { "Direct", "Proxy", "Universal" };

            // Matching is exact and case-sensitive, and any other protocol returns false without
            // posting.
            if (!System.Linq.Enumerable.Contains(supportedJobTypeForUserAssociation, job.Protocol))
            {
                return false;
            }

            protection = protection ?? new AgentSettings.InformationProtection();
            // The job's own protection takes priority over the one passed in; unlike PostJob, this
            // method always trims.
            job.InformationProtection = job.InformationProtection ?? protection;
            new JobTrimmer(job.InformationProtection, Agent.Settings.PreferencesGET.TrimJobInformation).Trim(job);

            if (job.Submitter == null)
            {
                job.Submitter = job.User;
            }

            return PostJobToSecurePrintService(job);
        }

        public static bool PostJobToSecurePrintService(Job job)
        {
            bool result;
            SecurePrintRequest request = new SecurePrintRequest
            {
                Job = job
            };
            SecurePrintResponse response = ClientSecurePrintProtocol.CreatePrintJob(request, false);

            // A null Result is the only failure checked; Error only shapes the log text.
            if(response.Result == null)
            {
                result = false;
                ClientSecurePrintProtocol.Process(Logger.Log);

                if(String.IsNullOrEmpty(response.Error))
                {
                    Logger.LogError("SecurePrintService: Job received but not recognized, it will not be logged or printed. \n{0}", response.Error);
                }
                else
                {
                    // Backslashes in Error are doubled, so a\b is logged as a\\b, and the registry
                    // permissions message is appended.
                    Logger.LogError("SecurePrintService: Job received but not recognized, it will not be logged or printed. \nRegex = \"{0}\"\n\n{1}",
                        response.Error.Replace(@"\", @"\\"), ClientSecurePrintProtocol.RegistryPermissionsMessage);
                }
            }
            else
            {
                result = true;
            }

            return result;
        }

        public static void PostSavedJobs()
        {
            // The loop has no normal exit and ends only through a return, either in a quota branch
            // or in the outer catch.
            for(; ; )
            {
                try
                {
                    long total = JobManager.GetTotalJobManagerSpace();
                    long? maxJobDirectorySpaceMB = Agent.Settings.LoggedJobStorageSettings.MaxJobDirectorySpaceMB;
                    // The quota applies only when a positive maximum is configured; otherwise
                    // posting goes ahead unchecked.
                    if(maxJobDirectorySpaceMB.HasValue && maxJobDirectorySpaceMB > 0)
                    {
                        // Integer division truncates: 5,767,168 bytes is 5632 KB and therefore 5
                        // MB, not 5.5.
                        total = total / 1024 / 1024; // determine total space from bytes to mb

                        var preventPull = total >= maxJobDirectorySpaceMB;

                        // Notify the user when the configured job cache disk space is exceeded
                        // This notification should be only once until the space is reclaimed
                        // Once the user reclaims the space then the user shall get the notification 
                        if(preventPull && !Agent.LoggedJobStoragesettingMaxedNotified)
                        {
                            // On the first pass over the limit, the saved flag is set and the
                            // notification is raised once, then the method returns without
                            // posting.
                            Agent.SaveSetting(nameof(Agent.LoggedJobStoragesettingMaxedNotified), true);
                            NotificationHelpers.CheckMaximumJobStorage(preventPull);

                            return;
                        }
                        else if(!preventPull && Agent.LoggedJobStoragesettingMaxedNotified)
                        {
                            // Back under the limit after a notification, the flag is cleared both
                            // in memory and in saved settings, and this call still ends without
                            // posting; posting resumes on a later call.
                            Logger.LogVerbose("Saved job data space is reclaimed and the max space for job data is below threshold value.\n Can process jobs from cache.");
                            NotificationHelpers.CheckMaximumJobStorage(preventPull);

                            Agent.LoggedJobStoragesettingMaxedNotified = false;
                            Agent.SaveSetting(nameof(Agent.LoggedJobStoragesettingMaxedNotified), false);
                            return;
                        }
                        else if(preventPull)
                        {
                            // Still over the limit and already notified, only a verbose note is
                            // written and nothing is posted.
                            Logger.LogVerbose("Max saved job data space is reached and cannot process jobs from cache size: {0}(mb)", total);
                            return;
                        }
                    }

                    // A null path makes File.Open throw ArgumentNullException, which the retry
                    // filter does not catch, so the outer handler logs it and the method returns.
                    string path = JobManager.GetNextPendingPostJobLogPath();

                    // retries counts down from 5 and the throw comes when it reaches 0, so a file
                    // gets up to six attempts with no pause between them; the rethrow ends the
                    // whole method through the outer catch.
                    for(int retries = 5; ; )
                    {
                        try
                        {
                            Job job;
                            // FileShare.None keeps the file locked while it is read; a file held
                            // open elsewhere raises IOException and counts as a failed attempt.
                            using(Stream jobStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
                            {
                                job = JobManager.DeserializeJob(jobStream);
                            }

                            // PostJob's status is ignored, so whatever it returns, the file is
                            // deleted below.
                            DoJobPosting(() => JobPosting.PostJob(job));
                            break;
                        }
                        catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException)
                        {
                            Logger.LogError(ex, "File Error on '{0}'", path);

                            if(retries == 0)
                            {
                                throw;
                            }

                            retries -= 1;
                        }
                    }

                    try
                    {
                        // A failed delete is only logged, and the loop moves on to the next
                        // pending path.
                        File.Delete(path);
                        Logger.LogVerbose("Deleted '{0}'", path);
                    }
                    catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Logger.LogError(ex, "Error deleting '{0}'", path);
                    }
                }
                catch(Exception ex)
                {
                    Logger.LogError(ex, "Error posting saved job.");
                    return;
                }
            }
        }

        private static void DoJobPosting(Action postAction)
        {
            // Runs the action synchronously on the caller's thread.
            postAction();
        }
        /// <summary>
        /// Reads the whole response, parses it as a JSON object and returns its "data" member as
        /// text, or null when that member is absent; any failure, such as a network error or
        /// invalid JSON, is logged and gives null.
        /// </summary>
        private static string GetOpenIdLoginEmailFromLocalServiceNoThrow(string url)
        {
            try
            {
                using(WebClient client = new WebClient())
                {
                    using(Stream data = client.OpenRead(url))
                    {
                        if(data == null)
                        {
                            return null;
                        }

                        using(StreamReader reader = new StreamReader(data))
                        {
                            if(reader == null)
                            {
                                return null;
                            }

                            var responseString = reader.ReadToEnd();
                            return Newtonsoft.Json.Linq.JObject.Parse(responseString)["data"]?.ToString();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.LogError(ex, "Unable to get OpenID login from local service");
            }

            return null;
        }
        public static string GetOpenIdLoginEmailNoThrow(User user)
        {
            try
            {
                List<string> variables = new List<string>();
                ValueSubstitutionApi vsa = new ValueSubstitutionApi();
                // Only the first cached server URL is used, and any exception, including one from
                // reading that entry, ends in the catch below with null.
                var result = vsa.FindVariablesInSingleLevelSubstitution(Agent.Settings.ServerListCache[0].ServerURL, variables);

                if(result == null)
                {
                    return null;
                }
                else if(result.Count > 0)
                {
                    // Every variable must resolve to a non-blank value; the first one that does
                    // not makes the method return null, with no partial substitution.
                    foreach(var v in result)
                    {
                        Logger.LogVerbose($"OpenID trying to substitute : {v}");
                        string newValue = null;

                        if(v.StartsWith("localservice.api.", StringComparison.OrdinalIgnoreCase))
                        {
                            // "localservice.?".Length - 1 is 13, the length of "localservice.", so
                            // "localservice.api.user" yields "api.user", which is appended to the
                            // local service base URL.
                            var url = v.Substring("localservice.?".Length - 1);
                            newValue = GetOpenIdLoginEmailFromLocalServiceNoThrow("http://localhost:8000/" + url);
                        }
                        else
                        {
                            // A variable without the localservice.api. prefix leaves newValue
                            // null, so the blank check below also returns null.
                            Logger.LogError($"OpenID variable substitution did not find '{v}'");
                        }

                        if(string.IsNullOrWhiteSpace(newValue))
                        {
                            Logger.LogError($"OpenID Failed to substitute '{v}'");

                            return null;
                        }
                        else
                        {
                            vsa.SetSubstituteValue(v, newValue);
                        }
                    }

                    // Every variable now has a value, so the URL is returned with its variables
                    // replaced.
                    return vsa.PerformSingleLevelSubstitution(Agent.Settings.ServerListCache[0].ServerURL);
                }
                else
                {
                    Logger.LogVerbose("OpenID no need to perform any substitution");
                    // With no variables, the URL is returned unchanged.
                    return Agent.Settings.ServerListCache[0].ServerURL;
                }
            }
            catch(Exception ex)
            {
                Logger.LogError(ex, "Unable to get OpenID login");
            }

            return null;
        }
    }
}
