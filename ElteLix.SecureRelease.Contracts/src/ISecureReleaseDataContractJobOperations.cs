namespace ElteLix.SecureRelease.Contracts
{
    #region Using Directives

    using System.ServiceModel;
    using ElteLix.Communications.Contracts.Subscription;
    using ElteLix.Communications.Contracts;
    using System.ServiceModel.Web;
    using ElteLix.SecureRelease.Contracts;

    #endregion Using Directives

    /// <summary>
    /// Secure Release WCF service contract definition
    /// </summary>
    [ServiceContract(
        Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    public interface ISecureReleaseDataContractJobOperations
    {
        /// <summary>
        /// Deletes a job.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        DeleteJobResponse DeleteJob(DeleteJobRequest request);

        /// <summary>
        /// Converts a given job to a different data type.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        ConvertJobResponse ConvertJob(ConvertJobRequest request);

        /// <summary>
        /// Returns the detailed job information for the specified job.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        [FaultContract(typeof(ProductVersionException))]
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        GetJobInformationResponse GetJobInformation(GetJobInformationRequest request);

        /// <summary>
        /// Returns the list of available jobs and device for the given print server.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        ListJobsResponse ListJobs(ListJobsRequest request);

        /// <summary>
        /// Notifies the service that a print operation has succeeded or failed. 
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        [FaultContract(typeof(ProductVersionException))]
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        NotifyOperationStatusResponse NotifyOperationStatus(NotifyOperationStatusRequest request);

        /// <summary>
        /// Releases the given job.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        [FaultContract(typeof(ProductVersionException))]
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        ReleaseJobResponse ReleaseJob(ReleaseJobRequest request);

        /// <summary>
        /// Processes a request for rendering the PDL document for the
        /// purpose of printing.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        PdlRenderJobResponse PdlRenderJob(PdlRenderJobRequest request);

        /// <summary>
        /// Updates the specified job's details.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        UpdateJobResponse UpdateJob(UpdateJobRequest request);
        
        /// <summary>
        /// Performs the costing function of a print job with the assigned per-page cost.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        CostJobResponse CostJob(CostJobRequest request);

        /// <summary>
        /// Updates the job activity state.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        JobActivityUpdateStateResponse JobActivityUpdateState(JobActivityUpdateStateRequest request);
    }
}
