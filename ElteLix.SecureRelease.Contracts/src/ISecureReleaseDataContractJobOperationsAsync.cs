namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.ServiceModel;
    using ElteLix.SecureRelease.Contracts.SecureReleaseService;

    /// <summary>
    /// Submit and work with jobs in the secure release system using data contracts.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts", Name = "ISecureReleaseDataContractJobOperations")]
    public interface ISecureReleaseDataContractJobOperationsAsync : ISecureReleaseDataContractJobOperations
    {
        /// <summary>
        /// Delete a job from the Secure Release system.
        /// </summary>
        /// <param name="request">
        ///     The request for the service operation.
        /// </param>
        /// <param name="callback">
        ///     A Delegate to the Async Complete function.
        /// </param>
        /// <param name="state">
        ///     An asynchronous state object reference associated with this asynchronous operation.
        /// </param>
        /// <returns>
        /// <see cref="IAsyncResult"/> interface that identifies the asynchronous operation.
        /// </returns>
        [OperationContract(AsyncPattern = true, Name = "DeleteJob")]
        IAsyncResult BeginDeleteJob(DeleteJobRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// The end call for the asynchronous call used to delete a job from the Secure Release system.
        /// </summary>
        /// <param name="asyncResult">
        ///     An <see cref="IAsyncResult"/> interface that identifies a specific asynchronous operation. Use the AsyncWaitHandle method of the IAsyncResult interface to retrieve the WaitHandle object associated with the asynchronous operation.
        /// </param>
        /// <returns>
        ///     The response to the Secure Release system operation.
        /// </returns>
        DeleteJobResponse EndDeleteJob(IAsyncResult asyncResult);

        /// <summary>
        /// Get information about a job from the Secure Release system.
        /// </summary>
        /// <param name="request">
        ///     The request for the service operation.
        /// </param>
        /// <param name="callback">
        ///     A Delegate to the Async Complete function.
        /// </param>
        /// <param name="state">
        ///     An asynchronous state object reference associated with this asynchronous operation.
        /// </param>
        /// <returns>
        /// <see cref="IAsyncResult"/> interface that identifies the asynchronous operation.
        /// </returns>
        [OperationContract(AsyncPattern = true, Name = "GetJobInformation")]
        IAsyncResult BeginGetJobInformation(GetJobInformationRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// The end call for the asynchronous call used to get information about a job from the Secure Release system.
        /// </summary>
        /// <param name="asyncResult">
        ///     An <see cref="IAsyncResult"/> interface that identifies a specific asynchronous operation. Use the AsyncWaitHandle method of the IAsyncResult interface to retrieve the WaitHandle object associated with the asynchronous operation.
        /// </param>
        /// <returns>
        ///     The response to the Secure Release system operation.
        /// </returns>
        GetJobInformationResponse EndGetJobInformation(IAsyncResult asyncResult);

        /// <summary>
        /// List jobs from the Secure Release system.
        /// </summary>
        /// <param name="request">
        ///     The request for the service operation.
        /// </param>
        /// <param name="callback">
        ///     A Delegate to the Async Complete function.
        /// </param>
        /// <param name="state">
        ///     An asynchronous state object reference associated with this asynchronous operation.
        /// </param>
        /// <returns>
        /// <see cref="IAsyncResult"/> interface that identifies the asynchronous operation.
        /// </returns>
        [OperationContract(AsyncPattern = true, Name = "ListJobs")]
        IAsyncResult BeginListJobs(ListJobsRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// The end call for the asynchronous call used to list jobs from the Secure Release system.
        /// </summary>
        /// <param name="asyncResult">
        ///     An <see cref="IAsyncResult"/> interface that identifies a specific asynchronous operation. Use the AsyncWaitHandle method of the IAsyncResult interface to retrieve the WaitHandle object associated with the asynchronous operation.
        /// </param>
        /// <returns>
        ///     The response to the Secure Release system operation.
        /// </returns>
        ListJobsResponse EndListJobs(IAsyncResult asyncResult);

        /// <summary>
        /// Notify operation status in the Secure Release system.
        /// </summary>
        /// <param name="request">
        ///     The request for the service operation.
        /// </param>
        /// <param name="callback">
        ///     A Delegate to the Async Complete function.
        /// </param>
        /// <param name="state">
        ///     An asynchronous state object reference associated with this asynchronous operation.
        /// </param>
        /// <returns>
        /// <see cref="IAsyncResult"/> interface that identifies the asynchronous operation.
        /// </returns>
        [OperationContract(AsyncPattern = true, Name = "NotifyOperationStatus")]
        IAsyncResult BeginNotifyOperationStatus(NotifyOperationStatusRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// The end call for the asynchronous call used to notify operation status in the Secure Release system.
        /// </summary>
        /// <param name="asyncResult">
        ///     An <see cref="IAsyncResult"/> interface that identifies a specific asynchronous operation. Use the AsyncWaitHandle method of the IAsyncResult interface to retrieve the WaitHandle object associated with the asynchronous operation.
        /// </param>
        /// <returns>
        ///     The response to the Secure Release system operation.
        /// </returns>
        NotifyOperationStatusResponse EndNotifyOperationStatus(IAsyncResult asyncResult);

        /// <summary>
        /// Release a job in the Secure Release system.
        /// </summary>
        /// <param name="request">
        ///     The request for the service operation.
        /// </param>
        /// <param name="callback">
        ///     A Delegate to the Async Complete function.
        /// </param>
        /// <param name="state">
        ///     An asynchronous state object reference associated with this asynchronous operation.
        /// </param>
        /// <returns>
        /// <see cref="IAsyncResult"/> interface that identifies the asynchronous operation.
        /// </returns>
        [OperationContract(AsyncPattern = true, Name = "ReleaseJob")]
        IAsyncResult BeginReleaseJob(ReleaseJobRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// The end call for the asynchronous call used to release a job in the Secure Release system.
        /// </summary>
        /// <param name="asyncResult">
        ///     An <see cref="IAsyncResult"/> interface that identifies a specific asynchronous operation. Use the AsyncWaitHandle method of the IAsyncResult interface to retrieve the WaitHandle object associated with the asynchronous operation.
        /// </param>
        /// <returns>
        ///     The response to the Secure Release system operation.
        /// </returns>
        ReleaseJobResponse EndReleaseJob(IAsyncResult asyncResult);

        /// <summary>
        /// Update job information in the Secure Release system. .
        /// </summary>
        /// <param name="request">
        ///     The request for the service operation.
        /// </param>
        /// <param name="callback">
        ///     A Delegate to the Async Complete function.
        /// </param>
        /// <param name="state">
        ///     An asynchronous state object reference associated with this asynchronous operation.
        /// </param>
        /// <returns>
        /// <see cref="IAsyncResult"/> interface that identifies the asynchronous operation.
        /// </returns>
        [OperationContract(AsyncPattern = true, Name = "UpdateJob")]
        IAsyncResult BeginUpdateJob(UpdateJobRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// The end call for the asynchronous call used to update job information in the Secure Release system.
        /// </summary>
        /// <param name="asyncResult">
        ///     An <see cref="IAsyncResult"/> interface that identifies a specific asynchronous operation. Use the AsyncWaitHandle method of the IAsyncResult interface to retrieve the WaitHandle object associated with the asynchronous operation.
        /// </param>
        /// <returns>
        ///     The response to the Secure Release system operation.
        /// </returns>
        UpdateJobResponse EndUpdateJob(IAsyncResult asyncResult);
    }
}
