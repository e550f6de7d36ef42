/*
 * Duplex WCF service contract for job operations, so a client must supply an IJobServiceCallback
 * implementation.
 */
using System.ServiceModel;
using ElteLix.Communications.Contracts;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    [ServiceContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts", CallbackContract = typeof(IJobServiceCallback))]
    public interface IJobService : ISecureReleaseDataContractJobOperations, IServiceVersionInformation
    {
        /// <summary>
        /// Besides the inherited operations, RefreshSettings may send either declared fault type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        RefreshSettingsResponse RefreshSettings(RefreshSettingsRequest request);
    }
}
