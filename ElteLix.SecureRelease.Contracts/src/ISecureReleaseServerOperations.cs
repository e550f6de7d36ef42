namespace ElteLix.SecureRelease.Contracts
{
    using System.ServiceModel;
    using ElteLix.Communications.Contracts;
    using ElteLix.SecureRelease.Contracts.SecureReleaseService;

    /// <summary>
    /// The client device communicates to the Secure Release system using this contract. 
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    public interface ISecureReleaseServerOperations
    {
        /// <summary>
        /// List the devices available to the client device
        /// </summary>
        /// <param name="request">
        ///     The request.
        /// </param>
        /// <returns>
        ///     The response
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        ListDevicesResponse ListDevices(ListDevicesRequest request);

        /// <summary>
        /// find servers
        /// </summary>
        /// <param name="request">
        ///     The request.
        /// </param>
        /// <returns>
        ///     The response
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        FindServersResponse FindServers(FindServersRequest request);

        /// <summary>
        /// Record a Job to the Secure Release system and get an LPR Queue to print to.
        /// </summary>
        /// <param name="request">
        /// The request for information about the new job.
        /// </param>
        /// <returns>
        /// The response to the Secure Release system operation.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        RecordJobResponse RecordJob(RecordJobRequest request);

        /// <summary>
        /// Record a Job Processing Step in the Secure Release system.
        /// </summary>
        /// <param name="request">
        /// The request.
        /// </param>
        /// <returns>
        /// The response
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        RegisterJobActivityStepResponse RegisterJobActivityStep(RegisterJobActivityStepRequest request);

        /// <summary>
        /// List the job activities.
        /// </summary>
        /// <param name="request">
        ///     The request.
        /// </param>
        /// <returns>
        ///     The response
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        ListJobActivitiesResponse ListJobActivities(ListJobActivitiesRequest request);

        /// <summary>
        /// List the job document types.
        /// </summary>
        /// <param name="request">
        ///     The request.
        /// </param>
        /// <returns>
        ///     The response
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        ListJobDocumentTypesResponse ListJobDocumentTypes(ListJobDocumentTypesRequest request);
    }
}
