/*
 * Duplex WCF contract for workstation clients, in which every operation uses the Begin/End
 * asynchronous pattern. It offers list, delete and release twice: once with Workstation-prefixed
 * request and response types, and once with the compatibility types. In the compatibility form,
 * the delete and release End methods return nothing.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService;
using ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobServiceCompatibility;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.WorkstationJobService
{
    /// <summary>
    /// This resolves to the constants class in the enclosing namespace, not the same-named class
    /// imported from the compatibility namespace. C# searches a namespace's own types before its
    /// using directives.
    /// </summary>
    [ServiceContract(
        Namespace = WorkstationJobServiceConstants.Namespace,
        CallbackContract = typeof(IWorkstationJobServiceCallback)
        )]
    public interface IWorkstationJobService
    {
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginDeleteJob(WorkstationDeleteJobRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// End methods carry no OperationContract attribute. With AsyncPattern, each Begin/End pair
        /// forms one operation, and WCF pairs the End method by name.
        /// </summary>
        WorkstationDeleteJobResponse EndDeleteJob(IAsyncResult asyncResult);


        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginListJobs(WorkstationListJobsRequest request, AsyncCallback callback, object state);

        WorkstationListJobsResponse EndListJobs(IAsyncResult asyncResult);


        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginReleaseJob(WorkstationReleaseJobRequest request, AsyncCallback callback, object state);

        WorkstationReleaseJobResponse EndReleaseJob(IAsyncResult asyncResult);


        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginList(WorkstationJobServiceCompatibility.ListJobsRequest searchRequest, AsyncCallback callback, object state);

        WorkstationJobServiceCompatibility.ListJobsResponse EndList(IAsyncResult asyncResult);


        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginDelete(WorkstationDeleteRequest deleteRequest, AsyncCallback callback, object state);

        void EndDelete(IAsyncResult asyncResult);


        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginRelease(WorkstationReleaseRequest releaseRequest, AsyncCallback callback, object state);

        void EndRelease(IAsyncResult asyncResult);
    }
}
