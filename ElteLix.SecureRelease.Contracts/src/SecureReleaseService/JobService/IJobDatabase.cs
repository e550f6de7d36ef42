/*
 * Persistence contract for job records, each keyed by a Guid job identifier and stored, updated,
 * retrieved or deleted as a whole JobInformation. Its listing members return subsets: expired jobs
 * to purge, jobs without a page count, recordable job identifiers, and all spool file paths.
 */
using System;
using System.Collections.Generic;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public interface IJobDatabase
    {
        void DeleteJobInformation(JobInformation jobInformation);
        bool IsJobRecordable(JobInformation jobInformation);
        List<PurgeJobInfo> ListExpiredJobs();
        IEnumerable<JobInformation> ListJobs(ListJobsRequest request);
        IEnumerable<JobInformation> ListNonPageCountedJobs();
        IEnumerable<Guid> ListRecordableJobs();
        JobInformation RetrieveJobInformation(Guid jobIdentifier);
        IEnumerable<JobInformation> QueryJobs(QueryJobsRequest request);
        void StoreJobInformation(JobInformation jobInformation);
        void UpdateJobInformation(JobInformation jobInformation);
        IEnumerable<string> ListAllJobSpoolFilePaths();
    }
}
