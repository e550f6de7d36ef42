/*
 * Gives plugins a base class that implements the job operation interfaces with virtual members, so
 * a subclass overrides only the operations it supports and every other one throws
 * NotImplementedException. The constructor can register the same job sources under every
 * JobOperation value in the supplied PluginInformation. ReleaseJobs is the only operation with a
 * working default, and it is built on ReleaseJob, so overriding ReleaseJob alone is enough for
 * batch release to work.
 */
using System;
using ElteLix.Library;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace ElteLix.SecureRelease.Contracts
{
    public abstract class BaseSecureReleasePlugin : BaseRemotable, ISecureReleasePlugin, ISecureReleaseJobOperations, ISecureReleaseMessageContractJobOperations, ISecureReleaseDataContractJobOperations
    {
        protected BaseSecureReleasePlugin()
        {
        }

        /// <summary>
        /// Given at least one job source, this replaces PluginInformation.JobSources with a map
        /// from every JobOperation value to one shared read-only list over the passed array; with
        /// no sources the existing JobSources is kept. pluginInformation must be non-null whenever
        /// sources are passed. For example, two sources and an enum of three values give three
        /// keys, each pointing to the same two-item list.
        /// </summary>
        protected BaseSecureReleasePlugin(PluginInformation pluginInformation, params JobSource[] jobSources)
        {
            this.PluginInformation = pluginInformation;
            if (jobSources.Length > 0)
            {
                var sources = new ReadOnlyCollection<JobSource>(jobSources);
                this.PluginInformation.JobSources = Enum.GetValues(typeof(JobOperation))
                    .Cast<JobOperation>()
                    .ToDictionary(x => x, x => (IList<JobSource>)sources);
            }
        }

        #region ISecureReleaseJobOperations Members

        /// <summary>
        /// Each unsupported operation throws NotImplementedException with its own name as the
        /// message; subclasses override the ones they serve.
        /// </summary>
        public virtual AddJobResponse AddJob(AddJobRequest request)
        {
            throw new NotImplementedException("AddJob");
        }

        public virtual ReplaceJobContentsResponse ReplaceJobContents(ReplaceJobContentsRequest request)
        {
            throw new NotImplementedException("ReplaceJobContents");
        }

        public virtual DeleteJobResponse DeleteJob(DeleteJobRequest request)
        {
            throw new NotImplementedException("DeleteJob");
        }

        public virtual ConvertJobResponse ConvertJob(ConvertJobRequest request)
        {
            throw new NotImplementedException("ConvertJob");
        }

        public virtual GetJobResponse GetJob(GetJobRequest request)
        {
            throw new NotImplementedException("GetJob");
        }

        public virtual GetJobPreviewResponse GetJobPreview(GetJobPreviewRequest request)
        {
            throw new NotImplementedException("GetJobPreview");
        }

        public virtual GetJobInformationResponse GetJobInformation(GetJobInformationRequest request)
        {
            throw new NotImplementedException("GetJobInformation");
        }

        public virtual ListJobsResponse ListJobs(ListJobsRequest request)
        {
            throw new NotImplementedException("ListJobs");
        }

        public virtual NotifyOperationStatusResponse NotifyOperationStatus(NotifyOperationStatusRequest request)
        {
            throw new NotImplementedException("NotifyOperationStatus");
        }

        public virtual ReleaseJobResponse ReleaseJob(ReleaseJobRequest request)
        {
            throw new NotImplementedException("ReleaseJob");
        }

        /// <summary>
        /// Releases jobs one at a time through ReleaseJob, passing the shared device information
        /// and null as the third argument and discarding each response. An empty list returns at
        /// once, and an exception from any job ends the loop, so later jobs are not released.
        /// </summary>
        public virtual ReleaseJobsResponse ReleaseJobs(ReleaseJobsRequest request)
        {
            foreach (var job in request.Jobs)
            {
                this.ReleaseJob(new ReleaseJobRequest(job, request.DeviceInformation, null));
            }
            return new ReleaseJobsResponse();
        }

        public virtual PdlRenderJobResponse PdlRenderJob(PdlRenderJobRequest request)
        {
            throw new NotImplementedException("PdlRenderJob");
        }

        public virtual UpdateJobResponse UpdateJob(UpdateJobRequest request)
        {
            throw new NotImplementedException("UpdateJob");
        }

        public virtual CostJobResponse CostJob(CostJobRequest request)
        {
            throw new NotImplementedException("CostJob");
        }

        public virtual JobActivityUpdateStateResponse JobActivityUpdateState(JobActivityUpdateStateRequest request)
        {
            throw new NotImplementedException("JobActivityUpdateState");
        }

        public virtual Boolean Disabled { get; set; }

        #endregion

        #region ISecureReleasePlugin Members
        /// <summary>
        /// Left null by the parameterless constructor.
        /// </summary>
        public virtual PluginInformation PluginInformation { get; protected set; }
        #endregion

        #region ISecureReleasePluginManagerJobOperations Members

        /// <summary>
        /// Never assigned in this class, so it stays null unless a subclass sets it.
        /// </summary>
        public virtual ISecureReleasePluginManagerJobOperations PluginManagerJobOperations { get; protected set; }
        #endregion
    }
}
