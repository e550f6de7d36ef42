/*
 * Contract for tracing job events: each method records one job operation as seen by a component at
 * a phase of Initiating, Failed or Completed, together with a log context string and a free
 * message. Most methods take the operation's request and response objects.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService;

    public interface IEventTracer
    {
        /// <summary>
        /// Add job, replace contents and page count trace the job information itself instead of a
        /// request and response pair.
        /// </summary>
        void TraceAddJob(EventComponent component, string logContext, EventPhase phase, JobInformation jobInformation, string message);

        void TraceReplaceJobContents(EventComponent component, string logContext, EventPhase phase, JobInformation jobInformation, string message);

        void TraceDeleteJob(EventComponent component, string logContext, EventPhase phase, DeleteJobRequest request, DeleteJobResponse response, string message);

        void TraceConvertJob(EventComponent component, string logContext, EventPhase phase, ConvertJobRequest request, ConvertJobResponse response, string message);

        void TraceGetJob(EventComponent component, string logContext, EventPhase phase, GetJobRequest request, GetJobResponse response, string message);

        void TraceGetJobPreview(EventComponent component, string logContext, EventPhase phase, GetJobPreviewRequest request, GetJobPreviewResponse response, string message);

        void TraceGetJobInformation(EventComponent component, string logContext, EventPhase phase, GetJobInformationRequest request, GetJobInformationResponse response, string message);

        void TraceListJobs(EventComponent component, string logContext, EventPhase phase, ListJobsRequest request, ListJobsResponse response, string message);

        void TracePageCountJob(EventComponent component, string logContext, EventPhase phase, JobInformation jobInformation, string message);

        void TraceRecordJob(EventComponent component, string logContext, EventPhase phase, RecordJobRequest request, RecordJobResponse response, string message);

        void TraceReleaseJob(EventComponent component, string logContext, EventPhase phase, ReleaseJobRequest request, ReleaseJobResponse response, string message);

        /// <summary>
        /// A transfer is traced with a cross-server release request but reuses the release response
        /// type of TraceReleaseJob.
        /// </summary>
        void TraceTransferJob(EventComponent component, string logContext, EventPhase phase, CrossServerReleaseJobRequest request, ReleaseJobResponse response, string message);

        /// <summary>
        /// PDL rendering has its own request and response types, separate from conversion in
        /// TraceConvertJob.
        /// </summary>
        void TracePdlRenderJob(EventComponent component, string logContext, EventPhase phase, PdlRenderJobRequest request, PdlRenderJobResponse response, string message);

        void TraceUpdateJob(EventComponent component, string logContext, EventPhase phase, UpdateJobRequest request, UpdateJobResponse response, string message);

        /// <summary>
        /// Costing a job is traced with its own cost request and response types.
        /// </summary>
        void TraceCostJob(EventComponent component, string logContext, EventPhase phase, CostJobRequest request, CostJobResponse response, string message);

        /// <summary>
        /// This and the next two methods cover job activities: updating an activity state, listing
        /// activities and registering an activity step.
        /// </summary>
        void TraceJobActivityUpdateState(EventComponent component, string logContext, EventPhase phase, JobActivityUpdateStateRequest request, JobActivityUpdateStateResponse response, string message);

        void TraceListJobActivities(EventComponent component, string logContext, EventPhase phase, ListJobActivitiesRequest request, ListJobActivitiesResponse response, string message);

        void TraceRegisterJobActivityStep(EventComponent component, string logContext, EventPhase phase, RegisterJobActivityStepRequest request, RegisterJobActivityStepResponse response, string message);
    }
}
