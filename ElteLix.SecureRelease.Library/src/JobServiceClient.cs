using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ElteLix.Communications.Extensions;
using ElteLix.Library;
using ElteLix.SecureRelease.Contracts;
using ElteLix.SecureRelease.Contracts.SecureReleaseService;
using ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService;

namespace ElteLix.SecureRelease.Library
{
    /// <summary>
    /// Provides a proxy to the job service.
    /// </summary>
    /// <remarks>In case you want to enable Secure Release to work behind a firewall (even though it is not supported as of this writing), a number of configuration steps must be taken. See the online documentation
    /// for more details: http://msdn.microsoft.com/en-us/library/ms733025.aspx
    /// </remarks>
    public sealed class JobServiceClient : IJobServiceClient, IJobServiceCallback
    {
        /// <summary>
        /// Raised from the service callback OnReleaseStarting, on whichever thread the channel
        /// delivers the callback.
        /// </summary>
        public event EventHandler<PrintJobReleaseStatusEventArgs> PrintJobReleaseStarting;

        /// <summary>
        /// This dictionary cache the Channel Factories so that we don't need to hook up again and again.
        /// Because the Channel Factory will cache the certificate.
        /// </summary>
        private static Dictionary<string, CustomDuplexChannelFactory<IJobServiceAsync>> channelFactoryCache = new Dictionary<string, CustomDuplexChannelFactory<IJobServiceAsync>>();

        /// <summary>
        /// The channel to use to communicate with the service.
        /// </summary>
        private IJobServiceAsync channel;

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="JobServiceClient"/> class.
        /// </summary>
        /// <param name="hostName">The name of the host running the
        /// job service.</param>
        /// <param name="port">The port of the service running on the
        /// remote host.</param>
        /// <exception cref="ArgumentNullException"><paramref name="hostName"/>
        /// is a null reference.</exception>
        /// <exception cref="ArgumentException"><paramref name="hostName"/>
        /// is empty.</exception>
        public JobServiceClient(string hostName, int port)
        {
            ArgumentValidator.ValidateArgumentNotNullOrEmpty("hostName", hostName);

            CustomDuplexChannelFactory<IJobServiceAsync> factory = GetChannelFactory(hostName, port);

            // This client instance is passed as the callback context, so the service's release
            // notifications come back to IJobServiceCallback.OnReleaseStarting on this object.
            this.channel = factory.CreateChannel(new InstanceContext(this));
        }

        private void OnPrintJobReleaseStarting(
            PrintJobReleaseStatusEventArgs e)
        {
            // Without this check, raising the event with no subscribers would throw a
            // NullReferenceException.
            EventHandler<PrintJobReleaseStatusEventArgs> handler = PrintJobReleaseStarting;
            if (handler != null)
            {
                handler.Invoke(this, e);
            }
        }

        #region IJobServiceClient implementation.

        /// <exception cref="ArgumentException"><paramref name="request"/>
        /// is an invalid reference.</exception>
        public IAsyncResult BeginDeleteJob(
            DeleteJobRequest request,
            AsyncCallback callback,
            object state)
        {
            return this.channel.BeginDeleteJob(request, callback, state);
        }

        /// <exception cref="ArgumentException"><paramref name="request"/>
        /// is an invalid reference.</exception>
        public IAsyncResult BeginGetJobInformation(
            GetJobInformationRequest request,
            AsyncCallback callback,
            object state)
        {
            return this.channel.BeginGetJobInformation(request, callback, state);
        }

        /// <exception cref="ArgumentException"><paramref name="request"/>
        /// is an invalid reference.</exception>
        public IAsyncResult BeginListJobs(
            ListJobsRequest request,
            AsyncCallback callback,
            object state)
        {
            return this.channel.BeginListJobs(request, callback, state);
        }

        /// <exception cref="ArgumentException"><paramref name="request"/>
        /// is an invalid reference.</exception>
        public IAsyncResult BeginNotifyOperationStatus(
            NotifyOperationStatusRequest request,
            AsyncCallback callback,
            object state)
        {
            return this.channel.BeginNotifyOperationStatus(request, callback, state);
        }

        /// <exception cref="ArgumentException"><paramref name="request"/>
        /// is an invalid reference.</exception>
        public IAsyncResult BeginReleaseJob(
            ReleaseJobRequest request,
            AsyncCallback callback,
            object state)
        {
            return this.channel.BeginReleaseJob(request, callback, state);
        }

        /// <exception cref="ArgumentException"><paramref name="request"/>
        /// is an invalid reference.</exception>
        public IAsyncResult BeginUpdateJob(
            UpdateJobRequest request,
            AsyncCallback callback,
            object state)
        {
            return this.channel.BeginUpdateJob(request, callback, state);
        }

        public DeleteJobResponse DeleteJob(DeleteJobRequest request)
        {
            return this.channel.DeleteJob(request);
        }

        /// <exception cref="ArgumentException"><paramref name="request"/>
        /// is an invalid reference.</exception>
        public ConvertJobResponse ConvertJob(ConvertJobRequest request)
        {
            return this.channel.ConvertJob(request);
        }

        public void Dispose()
        {
            if (this.channel != null)
            {
                // The cast depends on the proxy from CreateChannel also implementing IChannel.
                IChannel iChannel = (IChannel)this.channel;

                try
                {
                    iChannel.Close();
                }
                catch (CommunicationException)
                {
                    // A channel that cannot be closed cleanly is aborted to release its
                    // resources.
                    iChannel.Abort();
                }
                catch (TimeoutException)
                {
                    iChannel.Abort();
                }

                // Clearing the field makes Dispose safe to call more than once; calls made
                // afterwards fail on the null channel.
                this.channel = null;
            }
        }

        public DeleteJobResponse EndDeleteJob(IAsyncResult asyncResult)
        {
            return this.channel.EndDeleteJob(asyncResult);
        }

        public GetJobInformationResponse EndGetJobInformation(
            IAsyncResult asyncResult)
        {
            return this.channel.EndGetJobInformation(asyncResult);
        }

        public ListJobsResponse EndListJobs(IAsyncResult asyncResult)
        {
            return this.channel.EndListJobs(asyncResult);
        }

        public NotifyOperationStatusResponse EndNotifyOperationStatus(IAsyncResult asyncResult)
        {
            return this.channel.EndNotifyOperationStatus(asyncResult);
        }

        public ReleaseJobResponse EndReleaseJob(IAsyncResult asyncResult)
        {
            return this.channel.EndReleaseJob(asyncResult);
        }

        public UpdateJobResponse EndUpdateJob(IAsyncResult asyncResult)
        {
            return this.channel.EndUpdateJob(asyncResult);
        }

        /// <summary>
        /// Gets a cached or creates a new channel factory.
        /// </summary>
        /// <param name="hostName">The name of the remote host.</param>
        /// <param name="port">The port number to connect to the remote host's
        /// print job service.</param>
        /// <returns>A channel factory.</returns>
        private CustomDuplexChannelFactory<IJobServiceAsync>
            GetChannelFactory(string hostName, int port)
        {
            CustomDuplexChannelFactory<IJobServiceAsync> factory;

            // The lock makes the lookup and the possible replacement one atomic step across
            // threads.
            lock (channelFactoryCache)
            {
                // If port changes, we need to change connection but reuse the same endpoint configuration.
                if (channelFactoryCache.TryGetValue(hostName, out factory) == false ||
                    factory.Endpoint.Address.Uri.Port != port)
                {
                    // Create a named pipe connection if the host name is localhost:
                    // Can't connect to local machine from itself on a port unless
                    // the firewall is configured.
                    if (string.Compare(hostName, "localhost", true) == 0)
                    {
                        // A cached localhost factory is reused even when the port differs, since a
                        // named pipe ignores the port; ConnectToLocalJobService passes 0.
                        if (factory == null)
                        {
                            // The endpoint name refers to client configuration that must exist in
                            // the application config file.
                            channelFactoryCache[hostName] = factory = new CustomDuplexChannelFactory<IJobServiceAsync>(this, "JobServiceNetNamedPipeEndpoint");
                        }
                    }
                    else
                    {
                        // Create remote connection.
                        channelFactoryCache[hostName] = factory = new CustomDuplexChannelFactory<IJobServiceAsync>(this, "JobServiceNetTcpEndpoint");

                        // Set the host name of the channel to the address.
                        UriBuilder builder = new UriBuilder(factory.Endpoint.Address.Uri);
                        builder.Host = hostName;
                        builder.Port = port;
                        // The original endpoint identity is kept, so the certificate checks still
                        // apply after the host and port are changed.
                        factory.Endpoint.Address = new EndpointAddress(builder.Uri, factory.Endpoint.Address.Identity);
                    }
                }
            }

            return factory;
        }

        public GetJobInformationResponse GetJobInformation(GetJobInformationRequest request)
        {
            return this.channel.GetJobInformation(request);
        }

        public ListJobsResponse ListJobs(ListJobsRequest request)
        {
            return this.channel.ListJobs(request);
        }

        public NotifyOperationStatusResponse NotifyOperationStatus(NotifyOperationStatusRequest request)
        {
            return this.channel.NotifyOperationStatus(request);
        }

        /// <summary>
        /// Converts the service callback into event arguments and raises PrintJobReleaseStarting.
        /// </summary>
        void IJobServiceCallback.OnReleaseStarting(ReleaseJobCallback callback)
        {
            PrintJobReleaseStatusEventArgs notification =
                new PrintJobReleaseStatusEventArgs(
                    callback.JobIdentifier,
                    callback.Success,
                    callback.FailureMessage);

            OnPrintJobReleaseStarting(notification);
        }

        public RefreshSettingsResponse RefreshSettings(RefreshSettingsRequest request)
        {
            return this.channel.RefreshSettings(request);
        }

        public ReleaseJobResponse ReleaseJob(ReleaseJobRequest request)
        {
            return this.channel.ReleaseJob(request);
        }

        public PdlRenderJobResponse PdlRenderJob(PdlRenderJobRequest request)
        {
            return this.channel.PdlRenderJob(request);
        }

        public UpdateJobResponse UpdateJob(UpdateJobRequest request)
        {
            return this.channel.UpdateJob(request);
        }

        public CostJobResponse CostJob(CostJobRequest request)
        {
            return this.channel.CostJob(request);
        }

        public JobActivityUpdateStateResponse JobActivityUpdateState(JobActivityUpdateStateRequest request)
        {
            return this.channel.JobActivityUpdateState(request);
        }

        /// <inheritdoc/>
        public Version InterfaceVersion
        {
            get { return this.channel.InterfaceVersion; }
        }

        #endregion // IJobServiceClient implementation.
    }
}
