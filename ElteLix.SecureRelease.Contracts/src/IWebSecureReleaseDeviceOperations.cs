namespace ElteLix.SecureRelease.Contracts
{
    using System.ComponentModel;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Web;
    using ElteLix.Communications.Contracts;

    /// <summary>
    /// Work with devices in the secure release system using HTTP/JSON web operations.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    public interface IWebSecureReleaseDeviceOperations
    {
        /// <summary>
        /// List devices from the Secure Release system.
        /// </summary>
        /// <returns>
        /// The Web response.
        /// </returns>
        [OperationContract]
        [WebGet(UriTemplate = "/", ResponseFormat = WebMessageFormat.Json)]
        [Description("List devices from the Secure Release system.")]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        Message GetDeviceList();

        /// <summary>
        /// Retrieve a device from the Secure Release system.
        /// </summary>
        /// <param name="identifier">
        /// The device identifier.
        /// </param>
        /// <returns>
        /// The HTTP/JSON response.
        /// </returns>
        [OperationContract]
        [WebGet(UriTemplate = "/{identifier}", ResponseFormat = WebMessageFormat.Json)]
        [Description("Retrieve a device from the Secure Release system.")]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        Message GetDevice(string identifier);

        /// <summary>
        /// List devices from the Secure Release system.
        /// </summary>
        /// <param name="operation">
        /// The operation.
        /// </param>
        /// <param name="identifiers">
        /// The identifiers.
        /// </param>
        /// <returns>
        /// The Web response.
        /// </returns>
        [OperationContract]
        [WebGet(UriTemplate = "/?operation={operation}&identifiers={identifiers}", ResponseFormat = WebMessageFormat.Json)]
        [Description("List devices from the Secure Release system.")]
        [FaultContract(typeof(ProductVersionException))]
        [FaultContract(typeof(SecureReleaseException))]
        Message DeviceOperation(string operation, string identifiers);
    }
}
