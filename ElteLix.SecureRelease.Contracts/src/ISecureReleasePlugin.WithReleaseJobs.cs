namespace ElteLix.SecureRelease.Contracts
{
    using System.ServiceModel;
    using ElteLix.Communications.Contracts;

    /// <summary>
    /// All plugin components must implement this interface. 
    /// </summary>
    public interface ISecureReleasePlugin : ISecureReleaseJobOperations, ISecureReleaseMessageContractJobOperations, ISecureReleaseDataContractJobOperations
    {
        /// <summary>
        /// Release jobs to a device in the Secure Release system.
        /// </summary>
        /// <param name="request">
        ///     The request for information about records to create.
        /// </param>
        /// <returns>
        ///     The response to the Secure Release system operation.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        ReleaseJobsResponse ReleaseJobs(ReleaseJobsRequest request);

        /// <summary>
        /// disable a Plugin Instance.
        /// </summary>
        bool Disabled { get; set; }

        /// <summary>
        /// A <see cref="PluginInformation"/> interface.
        /// </summary>
        PluginInformation PluginInformation { get; }

        /// <summary>
        /// The <see cref="ISecureReleasePluginManagerJobOperations"/> interface.
        /// </summary>
        ISecureReleasePluginManagerJobOperations PluginManagerJobOperations { get; }
    }
}
