using System;
using ElteLix.Library;
using ElteLix.SecureRelease.Contracts;
using ElteLix.SecureRelease.Contracts.SecureReleaseService;
using ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService;
using ElteLix.SecureRelease.Library.Logging;

namespace ElteLix.SecureRelease.Library
{
    /// <summary>
    /// Provides a class for connecting to the job service
    /// in a thread-safe manner.
    /// </summary>
    public class JobServiceConnector : IJobServiceConnector
    {
        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="JobServiceConnector"/> class.
        /// </summary>
        public JobServiceConnector()
        {
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="JobServiceConnector"/> class.
        /// </summary>
        /// <param name="serverInformationProvider">The <see cref="IServerInformationProvider"/>
        /// object used to access server information.</param>
        /// <exception cref="ArgumentNullException"><paramref name="serverInformationProvider"/>
        /// is a null reference.</exception>
        public JobServiceConnector(IServerInformationProvider serverInformationProvider)
        {
            ArgumentValidator.ValidateArgumentNotNull("serverInformationProvider", serverInformationProvider);

            this.serverInformationProvider = serverInformationProvider;
        }

        public IJobServiceClient ConnectToJobService(ServerInformation serverInformation)
        {
            // When the server information has no network endpoint, it is looked up by name.
            NetworkEndpoint networkEndpoint = null;

            if (serverInformation.ContactDetails != null)
            {
                networkEndpoint = serverInformation.ContactDetails.NetworkEndpoint;
            }

            if (networkEndpoint == null)
            {
                // The contact details are missing, so ask the provider for them.
                LogTracer.TraceEntry(
                    LogComponents.JobServiceConnector,
                    "Asking the server information provider to supply contact details for server '{0}'.",
                    serverInformation.Name);
                // DoCallThrow logs the call and lets any exception from the provider reach the
                // caller. Using the parameterless constructor leaves the provider null, so this
                // lookup then fails.
                ExternalProductCallLogger.DoCallThrow(
                    () => { serverInformation = serverInformationProvider.FindServerByName(serverInformation.Name); },
                    "IServerInformationProvider.FindServerByName");
                // If the provider's result has no contact details, this line throws a
                // NullReferenceException.
                networkEndpoint = serverInformation.ContactDetails.NetworkEndpoint;
            }

            return ConnectToJobService(networkEndpoint.Address, networkEndpoint.Port);
        }

        private IJobServiceClient ConnectToJobService(
            string hostName,
            int port)
        {
            // The comparison here is case-sensitive, whereas JobServiceClient matches localhost
            // case-insensitively.
            if (hostName != "localhost")
            {
                LogTracer.TraceEntry(
                    LogComponents.JobServiceConnector,
                    "Connecting to the job service at '{0}' on port {1}.",
                    hostName,
                    port);
            }
            else
            {
                LogTracer.TraceEntry(
                    LogComponents.JobServiceConnector,
                    "Connecting to the local job service.");
            }

            return new JobServiceClient(hostName, port);
        }

        public IJobServiceClient ConnectToLocalJobService()
        {
            // Port 0 is passed because the local connection uses the named pipe endpoint, which
            // takes no port.
            return ConnectToJobService("localhost", 0);
        }

        private IServerInformationProvider serverInformationProvider;
    }
}
