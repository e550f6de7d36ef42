namespace ElteLix.SecureRelease.Contracts
{
    using System.ServiceModel;
    using ElteLix.Communications.Contracts;   
     
    /// <summary>
    /// Submit and work with jobs in the secure release system.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    public interface ISecureReleasePluginManagerJobOperations : ISecureReleaseJobOperations, ISecureReleaseMessageContractJobOperations, ISecureReleaseDataContractJobOperations
    {
        /// <summary>
        /// Release jobs to a device in the Secure Release system.
        /// </summary>
        /// <param name="request">
        ///     The request for information about records to create.
        /// </param>
        /// <returns>
        ///     The response to the Secure Release system operation.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        ReleaseJobsResponse ReleaseJobs(ReleaseJobsRequest request);
    }
}
