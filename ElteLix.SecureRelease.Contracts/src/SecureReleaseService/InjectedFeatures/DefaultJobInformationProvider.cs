/*
 * Default provider that allows notification events for every job, whatever is passed, and reports
 * no delegates by returning null.
 */
using ElteLix.SecureRelease.Contracts;
using Autofac;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.InjectedFeatures
{
    public class DefaultJobInformationProvider : IJobInformationProvider
    {
        public bool CanSendNotificationEventsFor(JobInformation jobInformation)
        {
            return true;
        }

        public JobDelegation FindDelegates(JobInformation jobInformation)
        {
            return null;
        }

    }

}
