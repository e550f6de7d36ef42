// Test stand-in for the Secure Release job service (the service itself is not part of this code): hosts IJobService over net.tcp on 127.0.0.1 and keeps its jobs in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ElteLix.SecureRelease.Contracts;
using ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService;

namespace ElteLix.SecureRelease.Library.Tests
{
    /// <summary>
    /// One instance serves every call and calls may run in parallel. The test's own object
    /// therefore holds the jobs, and every access to Jobs takes its lock.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class JobServiceStandIn : IJobService
    {
        /// <summary>
        /// The test fills this list before Start; ListJobs, ReleaseJob and DeleteJob read it and
        /// remove from it under its lock.
        /// </summary>
        public readonly List<JobInformation> Jobs = new List<JobInformation>();
        private ServiceHost host;

        /// <summary>
        /// Opens the host on a random port from 20000 to 39999 and returns that port. Any exception
        /// on open is retried with a new port up to five times, and the sixth failure propagates.
        /// </summary>
        public int Start()
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            for (int attempt = 0; ; attempt++)
            {
                int port = new Random().Next(20000, 40000);
                // A new host is built on each attempt, because a host that was aborted cannot be
                // opened again.
                host = new ServiceHost(this);
                host.AddServiceEndpoint(typeof(IJobService), binding, "net.tcp://127.0.0.1:" + port + "/SecureRelease/JobService");
                try
                {
                    host.Open();
                    return port;
                }
                catch (Exception) when (attempt < 5)
                {
                    host.Abort();
                }
            }
        }

        /// <summary>
        /// Aborts instead of closing, so open sessions are dropped at once rather than waiting for
        /// a graceful close.
        /// </summary>
        public void Stop()
        {
            host.Abort();
        }

        public Version InterfaceVersion
        {
            get { return Constants.InterfaceVersion46; }
        }

        /// <summary>
        /// Returns the jobs whose owner is in the request's owner list, together with an empty
        /// device list.
        /// </summary>
        public ListJobsResponse ListJobs(ListJobsRequest request)
        {
            lock (Jobs)
            {
                return new ListJobsResponse(Jobs.Where(j => request.Owners.Contains(j.Owner)).ToList(), new List<DeviceInformation>());
            }
        }

        public ReleaseJobResponse ReleaseJob(ReleaseJobRequest request)
        {
            // The job is removed before the callback, so a second release of the same identifier
            // reports failure with "not found".
            JobInformation job = Take(request.JobInformation.Identifier);
            var callback = new ReleaseJobCallback(request.JobInformation.Identifier) { Success = job != null, FailureMessage = job == null ? "not found" : null };
            // The callback travels over the duplex channel of the client that made this call.
            OperationContext.Current.GetCallbackChannel<IJobServiceCallback>().OnReleaseStarting(callback);
            return new ReleaseJobResponse();
        }

        public DeleteJobResponse DeleteJob(DeleteJobRequest request)
        {
            // Deleting an unknown identifier is silent: Take returns null and the response is the
            // same as for a found job.
            Take(request.JobInformation.Identifier);
            return new DeleteJobResponse();
        }

        public RefreshSettingsResponse RefreshSettings(RefreshSettingsRequest request) { return new RefreshSettingsResponse(); }

        /// <summary>
        /// Finds and removes a job by identifier under the lock and returns it, or returns null
        /// when none matches; in that case List.Remove(null) just returns false.
        /// </summary>
        private JobInformation Take(Guid id)
        {
            lock (Jobs)
            {
                var job = Jobs.FirstOrDefault(j => j.Identifier == id);
                Jobs.Remove(job);
                return job;
            }
        }

        /// <summary>
        /// Operations the tests do not use throw NotSupportedException.
        /// </summary>
        public ConvertJobResponse ConvertJob(ConvertJobRequest request) { throw new NotSupportedException(); }
        public GetJobInformationResponse GetJobInformation(GetJobInformationRequest request) { throw new NotSupportedException(); }
        public NotifyOperationStatusResponse NotifyOperationStatus(NotifyOperationStatusRequest request) { throw new NotSupportedException(); }
        public PdlRenderJobResponse PdlRenderJob(PdlRenderJobRequest request) { throw new NotSupportedException(); }
        public UpdateJobResponse UpdateJob(UpdateJobRequest request) { throw new NotSupportedException(); }
        public CostJobResponse CostJob(CostJobRequest request) { throw new NotSupportedException(); }
        public JobActivityUpdateStateResponse JobActivityUpdateState(JobActivityUpdateStateRequest request) { throw new NotSupportedException(); }
    }
}
