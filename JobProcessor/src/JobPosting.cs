/*
 * Sends job records to the server, one at a time or in batches, and sends job and user data to the
 * secure print service. PostJob runs the send through DoJobPosting and turns the outcome into a
 * Status: a protocol error counts as a final rejection, and any other exception hands the job to
 * OfflinePosting for a later retry. PostJobBatch drops the batch when loaded settings do not want
 * the agent Available. Otherwise it picks a single multipart post or separate per-job posts by
 * operating mode. DoJobPosting stamps the last-posted time on success and, on every outcome, asks
 * SettingsManager to refresh when the operation context carried a settings timestamp.
 */
using System;
using System.Collections.Generic;
using ElteLix.PrintAgent.Communication;
using static ElteLix.PrintAgent.Communication.Channels;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    public static class JobPosting
    {
        /// <summary>
        /// Outcome of PostJob, so callers can tell a final rejection from a job that was queued for
        /// retry.
        /// </summary>
        public enum Status
        {
            Succeeded = 0,
            RejectedByServer = 1,
            RetryScheduled = 2,
        }
        public static Status PostJob(Job job)
        {
            try
            {
                DoJobPosting(() => BeaconService.PostJob(job));
                Logger.Log("[JobPosting.PostJob] Job '{0}' successfully posted.", job.Identifier);
                return Status.Succeeded;
            }
            catch (System.Net.WebException e) when (e.Status == System.Net.WebExceptionStatus.ProtocolError)
            {
                Logger.LogError("[JobPosting.PostJob] Job '{0}' rejected by the server: {1}", job.Identifier, e.Message);
                return Status.RejectedByServer;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a connection error with no server reply, queues the
                // job in OfflinePosting and reports RetryScheduled.
                Logger.LogWarning("[JobPosting.PostJob] Failed to post job '{0}'. Error:{1}", job?.Identifier, ex.Message);
                OfflinePosting.AddJob(job);
                return Status.RetryScheduled;
            }
        }
        public static void PostJobBatch(IEnumerable<Job> jobs)
        {
            // Before settings have loaded, this check is skipped and posting goes ahead. Only a
            // loaded state other than Available returns early, and the jobs are then neither
            // posted nor queued.
            if (SettingsManager.Instance.SettingsLoaded && SettingsManager.Instance.Settings.DesiredAgentState != DesiredAgentState.Available)
            {
                return;
            }

            // The serverless mode test ignores case, so "blueprintserverless" also takes this
            // branch.
            if (LocalConfig.Current.IsBlueprintServerlessOperatingMode())
            {
                PostJobBatchToBlueprint(jobs);
            }
            else
            {
                PostJobBatchToBeacon(jobs);
            }
        }
        public static void PostJobBatchToBeacon(IEnumerable<Job> jobs)
        {
            // BeaconService is read once, so the per-job calls and the final batch post use the
            // same instance.
            var beacon = BeaconService;

            // The PostJob calls made while the batching context is open are followed by
            // EndBatching. Its multipart content is then posted in one call, and both objects are
            // disposed afterwards.
            using (var channel = new ChannelBatchingContext())
            {
                foreach (var job in jobs)
                {
                    beacon.PostJob(job);
                }

                using (var multipartContent = channel.EndBatching())
                {
                    // Unlike PostJob, nothing here catches a failure: the exception reaches the
                    // caller and the jobs are not queued offline.
                    DoJobPosting(() => beacon.PostJobBatch(multipartContent));
                }
            }
        }
        /// <summary>
        /// Posts each job separately without DoJobPosting, so no last-posted time is stored, no
        /// settings refresh runs, and the first exception stops the loop and propagates.
        /// </summary>
        public static void PostJobBatchToBlueprint(IEnumerable<Job> jobs)
        {
            var beacon = BeaconService;

            foreach (var job in jobs)
            {
                beacon.PostJob(job);
            }
        }
        public static bool PostOfflineJobs()
        {
            var posted = OfflinePosting.Pump();
            return posted == true;
        }

        public static bool PostUserAssociationToSecurePrintService(Job job)
        {
            try
            {
                // Name and domain are copied into both the actual and the reported fields. A job
                // whose User is null gives all-null fields instead of an exception.
                LocalUserAssociation userAssociation = new LocalUserAssociation()
                {
                    UserName = job.User?.Name,
                    DomainName = job.User?.Domain,
                    ReportedUserName = job.User?.Name,
                    ReportedDomainName = job.User?.Domain,
                    IsLocalUser = job.User?.IsLocal,
                };
                SecurePrintServiceClient.Instance.AssociateUser(userAssociation);
                return true;
            }
            catch (System.Exception e)
            {
                // Every exception, including a null job, is logged and turned into a false result.
                Logger.LogWarning("[JobPosting.PostUserAssociationToSecurePrintService] Failed to register user association at secure print service: {0}", e.Message);
            }
            return false;
        }
        
        public static bool PostJobToSecurePrintService(Job job)
        {
            try
            {
                // The metadata is the JSON form of the whole job, keyed by its Identifier.
                SecurePrintServiceClient.Instance.PostJobMetaData(job.Identifier, Utilities.JsonSerialize(job));
                return true;
            }
            catch (System.Exception e)
            {
                Logger.LogWarning("[JobPosting.PostJob] Failed to post job to secure print service: {0}", e.Message);
            }
            return false;
        }
        
        public static void PostSavedJobs()
        {
            JobUploadProcessing.Pump();
        }

        private static void DoJobPosting(Action postAction)
        {
            using (ChannelOperationContext operationContext = new ChannelOperationContext())
            {
                // The flag is set only after postAction returns, so the finally block can tell
                // success from an exception that is still propagating.
                bool succeeded = false;
                try
                {
                    postAction();
                    succeeded = true;
                }
                finally
                {
                    // SettingsLastModified is read after postAction has run inside the open
                    // context.
                    DateTime? ls = operationContext.SettingsLastModified;

                    if (succeeded)
                    {
                        // update last playload posted time to remember current time
                        LocalConfig.Current.SetLastJobPostedTime(DateTime.UtcNow);
                    }

                    // The refresh runs even when the post threw. The exception then keeps
                    // propagating to the caller once this block ends.
                    if (ls != null)
                    {
                        SettingsManager.Instance.RefreshSettingsIfNeeded(ls, Utilities.MacOS);
                    }
                }
            }
        }
         
        public static string GetOpenIdLoginEmailNoThrow(User user)
        {
            try
            {
                // Only query for these modes. 
                var settings = SettingsManager.Instance.Settings;
                // Returns null when neither secure pull print nor direct print is enabled. Any
                // exception, including one from null Settings, is logged and also gives null.
                if (settings.SecurePullPrint?.Enabled == true || settings.DirectPrint?.Enabled == true)
                {
                    return SecurePrintServiceClient.Instance.GetOpenIdLoginEmail(user);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[JobPosting.GetOpenIdLoginEmailNoThrow]");
            }
            return null;
        }
    }
}
