/*
 * Decides whether a given operation may be performed on a job.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    public interface IJobOperationAllowed
    {
        JobOperationAllowed IsOperationAllowed(JobInformation jobInformation, JobOperation jobOperation);
    }
}
