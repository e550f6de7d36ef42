/*
 * Selects reading or writing when IJobFileStore.AccessFile opens a stored file.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public enum JobFileAccessMode
    {
        Read,
        Write
    }
}
