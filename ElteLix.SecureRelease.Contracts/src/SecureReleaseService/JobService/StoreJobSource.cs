/*
 * Identifies the entry path a job took into storage, for IJobStorer methods.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public enum StoreJobSource
    {
        AddJob,
        SecurePort
    }
}
