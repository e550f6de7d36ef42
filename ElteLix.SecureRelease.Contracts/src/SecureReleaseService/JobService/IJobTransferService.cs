/*
 * Non-duplex WCF contract that adds transfer operations to the inherited message-contract job
 * operations and the version information. Both added operations declare the same two fault types.
 */
using System.ServiceModel;
using ElteLix.Communications.Contracts;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    [ServiceContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public interface IJobTransferService : ISecureReleaseMessageContractJobOperations, IServiceVersionInformation
    {
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        [OperationContract]
        NotifyTransferStatusResponse NotifyTransferStatus(NotifyTransferStatusRequest request);

        /// <summary>
        /// Attribute order differs from the operation above, which has no effect on the contract.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        TransferJobResponse TransferJob(TransferJobRequest request);
    }
}
