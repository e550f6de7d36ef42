namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.ServiceModel;
    using ElteLix.SecureRelease.Contracts.SecureReleaseService;

    /// <summary>
    /// Submit and work with jobs in the secure release system.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts", Name = "ISecureReleaseServerOperations")]
    public interface ISecureReleaseServerOperationsAsync : ISecureReleaseServerOperations
    {
        /// <summary>
        /// Find servers available to the user.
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
        [OperationContract(AsyncPattern = true, Name = "FindServers")]
        IAsyncResult BeginFindServers(FindServersRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// The end call for the asynchronous call used to find servers available to the user.
        /// </summary>
        /// <param name="asyncResult">
        ///     An <see cref="IAsyncResult"/> interface that identifies a specific asynchronous operation. Use the AsyncWaitHandle method of the IAsyncResult interface to retrieve the WaitHandle object associated with the asynchronous operation.
        /// </param>
        /// <returns>
        ///     The response to the Secure Release system operation.
        /// </returns>
        FindServersResponse EndFindServers(IAsyncResult asyncResult);

        /// <summary>
        /// List device information available to the user.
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
        [OperationContract(AsyncPattern = true, Name = "ListDevices")]
        IAsyncResult BeginListDevices(ListDevicesRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// The end call for the asynchronous call used to list device available to the user.
        /// </summary>
        /// <param name="asyncResult">
        /// An <see cref="IAsyncResult"/> interface that identifies a specific asynchronous operation. Use the AsyncWaitHandle method of the IAsyncResult interface to retrieve the WaitHandle object associated with the asynchronous operation.
        /// </param>
        /// <returns>
        /// The response to the Secure Release system operation.
        /// </returns>
        ListDevicesResponse EndListDevices(IAsyncResult asyncResult);

        /// <summary>
        /// Record a Job to the Secure Release system and get an LPR Queue to print to.
        /// </summary>
        /// <param name="request">
        /// The request for information about the new job.
        /// </param>
        /// <param name="callback">
        /// A Delegate to the Async Complete function.
        /// </param>
        /// <param name="state">
        /// An asynchronous state object reference associated with this asynchronous operation.
        /// </param>
        /// <returns>
        /// <see cref="IAsyncResult"/> interface that identifies the asynchronous operation.
        /// </returns>
        [OperationContract(AsyncPattern = true, Name = "RecordJob")]
        IAsyncResult BeginRecordJob(RecordJobRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// The end call for the asynchronous call used to record a Job to the Secure Release system and get an LPR Queue to print to.
        /// </summary>
        /// <param name="asyncResult">
        /// An <see cref="IAsyncResult"/> interface that identifies a specific asynchronous operation. Use the AsyncWaitHandle method of the IAsyncResult interface to retrieve the WaitHandle object associated with the asynchronous operation.
        /// </param>
        /// <returns>
        /// The response to the Secure Release system operation.
        /// </returns>
        RecordJobResponse EndRecordJob(IAsyncResult asyncResult);
    }
}
