/*
 * Records a job's information, returning nothing to the caller.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    public interface IJobRecorder
    {
        void RecordJob(JobInformation jobInformation);
    }
}
