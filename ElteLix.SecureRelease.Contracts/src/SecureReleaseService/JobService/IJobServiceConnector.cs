/*
 * Creates job service clients, either for a given server or for the local one.
 */
using Autofac;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public interface IJobServiceConnector
    {
        IJobServiceClient ConnectToJobService(ServerInformation serverInformation);
        IJobServiceClient ConnectToLocalJobService();
    }
}
