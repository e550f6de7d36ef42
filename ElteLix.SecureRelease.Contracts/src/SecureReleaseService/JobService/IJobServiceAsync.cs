using System.ServiceModel;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    /// <summary>
    /// Client side of IJobService with the asynchronous forms of the job operations; the same
    /// contract on the wire.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts", Name = "IJobService", CallbackContract = typeof(IJobServiceCallback))]
    public interface IJobServiceAsync : IJobService, ISecureReleaseDataContractJobOperationsAsync
    {
    }
}
