/*
 * Two one-way callbacks to workstation clients: one takes the ReleaseJobCallback type that the job
 * service callback also uses, and the other takes a ReleaseCallback. The service sends each one
 * without waiting for a reply.
 */
using System.ServiceModel;
using ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService;
using ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobServiceCompatibility;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobService
{
    public interface IWorkstationJobServiceCallback
    {
        [OperationContract(IsOneWay=true)]
        void OnReleaseJobCompletedCallback(ReleaseJobCallback callback);

        [OperationContract(IsOneWay = true)]
        void OnReleaseCompletedCallback(ReleaseCallback releaseInfo);
    }
}
