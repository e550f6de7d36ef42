/*
 * Passes each job operation request unchanged to the object in PluginManagerJobOperations and
 * returns that object's response as its own. Every call goes through
 * GetPluginManagerJobOperations, which reads the property at call time, so the target can be set
 * or replaced after construction and later calls follow the new value. If the target is null when
 * an operation runs, an InvalidOperationException is thrown rather than a NullReferenceException.
 */
using System;
using ElteLix.Library;
using System.Globalization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Forwards every job operation to the wrapped plugin manager job operations.
    /// </summary>
    public class DefaultPluginManagerJobOperations : BaseRemotable, ISecureReleasePluginManagerJobOperationsWrapper, ISecureReleasePluginManagerJobOperations, ISecureReleaseJobOperations, ISecureReleaseMessageContractJobOperations, ISecureReleaseDataContractJobOperations
    {
        /// <summary>
        /// A null argument is accepted here; the failure only appears on the first forwarded call,
        /// unless the property is set before then.
        /// </summary>
        public DefaultPluginManagerJobOperations(ISecureReleasePluginManagerJobOperations pluginManagerJobOperations)
        {
            this.PluginManagerJobOperations = pluginManagerJobOperations;
        }

        /// <summary>
        /// Because each member is virtual, a subclass can intercept single operations and still
        /// forward the rest through this class.
        /// </summary>
        public virtual AddJobResponse AddJob(AddJobRequest request)
        {
            return this.GetPluginManagerJobOperations().AddJob(request);
        }

        public virtual ReplaceJobContentsResponse ReplaceJobContents(ReplaceJobContentsRequest request)
        {
            return this.GetPluginManagerJobOperations().ReplaceJobContents(request);
        }

        public virtual DeleteJobResponse DeleteJob(DeleteJobRequest request)
        {
            return this.GetPluginManagerJobOperations().DeleteJob(request);
        }

        public virtual ConvertJobResponse ConvertJob(ConvertJobRequest request)
        {
            return this.GetPluginManagerJobOperations().ConvertJob(request);
        }

        public virtual GetJobResponse GetJob(GetJobRequest request)
        {
            return this.GetPluginManagerJobOperations().GetJob(request);
        }

        public virtual GetJobPreviewResponse GetJobPreview(GetJobPreviewRequest request)
        {
            return this.GetPluginManagerJobOperations().GetJobPreview(request);
        }

        public virtual GetJobInformationResponse GetJobInformation(GetJobInformationRequest request)
        {
            return this.GetPluginManagerJobOperations().GetJobInformation(request);
        }

        public virtual ListJobsResponse ListJobs(ListJobsRequest request)
        {
            return this.GetPluginManagerJobOperations().ListJobs(request);
        }

        public virtual NotifyOperationStatusResponse NotifyOperationStatus(NotifyOperationStatusRequest request)
        {
            return this.GetPluginManagerJobOperations().NotifyOperationStatus(request);
        }

        public virtual ReleaseJobResponse ReleaseJob(ReleaseJobRequest request)
        {
            return this.GetPluginManagerJobOperations().ReleaseJob(request);
        }

        public virtual PdlRenderJobResponse PdlRenderJob(PdlRenderJobRequest request)
        {
            return this.GetPluginManagerJobOperations().PdlRenderJob(request);
        }

        /// <summary>
        /// The batch is forwarded as one call, not split into individual ReleaseJob calls, so any
        /// per-job handling is left to the target.
        /// </summary>
        public virtual ReleaseJobsResponse ReleaseJobs(ReleaseJobsRequest request)
        {
            return this.GetPluginManagerJobOperations().ReleaseJobs(request);
        }

        public virtual UpdateJobResponse UpdateJob(UpdateJobRequest request)
        {
            return this.GetPluginManagerJobOperations().UpdateJob(request);
        }

        public virtual CostJobResponse CostJob(CostJobRequest request)
        {
            return this.GetPluginManagerJobOperations().CostJob(request);
        }

        public virtual JobActivityUpdateStateResponse JobActivityUpdateState(JobActivityUpdateStateRequest request)
        {
            return this.GetPluginManagerJobOperations().JobActivityUpdateState(request);
        }

        /// <summary>
        /// Gets or sets the plugin manager job operations that calls are forwarded to.
        /// </summary>
        public ISecureReleasePluginManagerJobOperations PluginManagerJobOperations { get; set; }

        /// <summary>
        /// The property is re-read on every call instead of being cached, which is what lets a
        /// setter change take effect for subsequent operations.
        /// </summary>
        private ISecureReleasePluginManagerJobOperations GetPluginManagerJobOperations()
        {
            if (this.PluginManagerJobOperations == null)
            {
                // The message reuses the null-or-empty argument resource string, formatted with
                // the name of the missing member.
                throw new InvalidOperationException(
                    String.Format(
                        CultureInfo.CurrentCulture,
                        Resources.Strings.ErrorArgumentCannotBeNullOrEmpty,
                        "PluginManagerJobOperation"));
            }

            return this.PluginManagerJobOperations;
        }
    }
}
