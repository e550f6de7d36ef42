/*
 * Per-job lookups: a job's delegation and whether notification events may be sent for it.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    public interface IJobInformationProvider
    {
        JobDelegation FindDelegates(JobInformation jobInformation);

        bool CanSendNotificationEventsFor(JobInformation jobInformation);
    }
}
