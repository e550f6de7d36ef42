namespace ElteLix.SecureRelease.Contracts
{
    using System.ServiceModel;
    using ElteLix.Communications.Contracts;    
    
    /// <summary>
    /// The client device communicates to the Secure Release system using this contract. 
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    public interface ISecureReleasePluginManager
    {
        /// <summary>
        /// List the installed plugins
        /// </summary>
        /// <param name="request">
        ///     The request.
        /// </param>
        /// <returns>
        ///     The response
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        ListPluginsResponse ListPlugins(ListPluginsRequest request);
        
        /// <summary>
        /// The install plugin.
        /// </summary>
        /// <param name="request">
        ///     The request.
        /// </param>
        /// <returns>
        ///     The response
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        InstallPluginResponse InstallPlugin(InstallPluginRequest request);

        /// <summary>
        /// The un-install plugin.
        /// </summary>
        /// <param name="request">
        ///     The request.
        /// </param>
        /// <returns>
        ///     The response
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        UninstallPluginResponse UninstallPlugin(UninstallPluginRequest request);

        /// <summary>
        /// The enable/disable.
        /// </summary>
        /// <param name="request">
        ///     The request.
        /// </param>
        /// <returns>
        ///     The response
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(SecureReleaseException))]
        [FaultContract(typeof(ProductVersionException))]
        DisablePluginResponse DisablePlugin(DisablePluginRequest request);
    }
}
