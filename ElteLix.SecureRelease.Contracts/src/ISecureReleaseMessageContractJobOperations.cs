namespace ElteLix.SecureRelease.Contracts
{
    using System.ServiceModel;
    using ElteLix.Communications.Contracts;
    using ElteLix.SecureRelease.Contracts.SecureReleaseService;

    /// <summary>
    /// Submit and work with jobs in the secure release system using messages.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    public interface ISecureReleaseMessageContractJobOperations
    {
        /// <summary>
        /// Add a job to the Secure Release system.
        /// </summary>
        /// <param name="request">
        /// The request for information about the new job.
        /// </param>
        /// <returns>
        /// The response to the Secure Release system operation.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        AddJobResponse AddJob(AddJobRequest request);

        /// <summary>
        /// Get information about a job from the Secure Release system.
        /// </summary>
        /// <param name="request">
        /// The request for job information.
        /// </param>
        /// <returns>
        /// The response to the Secure Release system operation.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        GetJobResponse GetJob(GetJobRequest request);

        /// <summary>
        /// Get a preview of a job from the Secure Release system.
        /// </summary>
        /// <param name="request">
        /// The request for the job preview.
        /// </param>
        /// <returns>
        /// The response to the Secure Release system operation.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        GetJobPreviewResponse GetJobPreview(GetJobPreviewRequest request);

        /// <summary>
        /// Replace job contents in the Secure Release system.
        /// </summary>
        /// <param name="request">
        /// The request for the service operation.
        /// </param>
        /// <returns>
        /// The response to the Secure Release system operation.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        ReplaceJobContentsResponse ReplaceJobContents(ReplaceJobContentsRequest request);

    }
}
