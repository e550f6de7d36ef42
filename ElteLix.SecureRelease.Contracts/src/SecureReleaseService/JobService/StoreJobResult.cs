/*
 * Result passed to the IJobStorer finalize methods to report whether storing succeeded.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public enum StoreJobResult
    {
        Success,
        Failure
    }
}
