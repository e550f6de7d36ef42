/*
 * Page-counting contract: Initialize takes the existing jobs, jobs can be queued or counted
 * directly, then Shutdown is called.
 */
using System.Collections.Generic;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public interface IPageCountManager
    {
        void Initialize(IEnumerable<JobInformation> existingJobs);
        void PerformWindowsPageCount(JobInformation secureJob);
        void PerformPageCount(JobInformation secureJob);
        void QueueJob(JobInformation secureJob);
        void Shutdown();
    }
}
