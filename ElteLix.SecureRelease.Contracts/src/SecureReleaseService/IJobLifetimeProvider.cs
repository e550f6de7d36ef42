/*
 * Job lifetime decisions: an optional expiry at submission, and a lifetime at release given the
 * device and release outcome.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;

    public interface IJobLifetimeProvider
    {
        DateTime? GetJobExpiryAtSubmission(JobInformation jobInformation);

        JobLifetime GetJobLifetimeAtRelease(JobInformation jobInformation, DeviceInformation deviceInformation, bool successfulRelease, string errorMessage);
    }
}
