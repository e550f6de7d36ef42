/*
 * Holds the settable root directory path that IJobFileStore exposes as Configuration.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public interface IJobFileStoreConfiguration
    {
        string RootPath { get; set; }
    }
}
