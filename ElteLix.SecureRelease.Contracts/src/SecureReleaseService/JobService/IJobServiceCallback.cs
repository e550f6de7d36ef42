/*
 * Client-side callback for the job service; being one-way, it sends no reply.
 */
using System.ServiceModel;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    public interface IJobServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnReleaseStarting(ReleaseJobCallback callback);
    }
}
