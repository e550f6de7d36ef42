namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Submit and work with jobs in the secure release system using messages.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts", Name = "ISecureReleaseMessageContractJobOperations")]
    public interface ISecureReleaseMessageContractJobOperationsAsync : ISecureReleaseMessageContractJobOperations
    {
        /// <summary>
        /// Add a job to the Secure Release system.
        /// </summary>
        /// <param name="request">
        /// The request for information about the new job.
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
        [OperationContract(AsyncPattern = true, Name = "AddJob")]
        IAsyncResult BeginAddJob(AddJobRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// The end call for the asynchronous call used to Add a job to the Secure Release system.
        /// </summary>
        /// <param name="asyncResult">
        ///     An <see cref="IAsyncResult"/> interface that identifies a specific asynchronous operation. Use the AsyncWaitHandle method of the IAsyncResult interface to retrieve the WaitHandle object associated with the asynchronous operation.
        /// </param>
        /// <returns>
        /// The response to the Secure Release system operation.
        /// </returns>
        AddJobResponse EndAddJob(IAsyncResult asyncResult);

        /// <summary>
        /// Get information about a job from the Secure Release system.
        /// </summary>
        /// <param name="request">
        /// The request for job information.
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
        [OperationContract(AsyncPattern = true, Name = "GetJob")]
        IAsyncResult BeginGetJob(GetJobRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// The end call for the asynchronous call used to get job information.
        /// </summary>
        /// <param name="asyncResult">
        ///     An <see cref="IAsyncResult"/> interface that identifies a specific asynchronous operation. Use the AsyncWaitHandle method of the IAsyncResult interface to retrieve the WaitHandle object associated with the asynchronous operation.
        /// </param>
        /// <returns>
        /// The response to the Secure Release system operation.
        /// </returns>
        GetJobResponse EndGetJob(IAsyncResult asyncResult);
    }
}
