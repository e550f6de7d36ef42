/*
 * Hooks for customizing WCF hosting: for an endpoint it creates client and dispatch message
 * inspectors, a contract message filter and an operation selector, and it can also rewrite a
 * contract's proposed endpoint address and add alternate endpoints given the service description
 * and the endpoints already present.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    public interface IWcfConfigurationProvider
    {
        IClientMessageInspector CreateCallbackMessageInspector(ServiceEndpoint serviceEndpoint);

        MessageFilter CreateContractFilter(ServiceEndpoint serviceEndpoint);

        IDispatchMessageInspector CreateDispatchMessageInspector(ServiceEndpoint serviceEndpoint);

        IDispatchOperationSelector CreateDispatchOperationSelector(ServiceEndpoint serviceEndpoint);

        EndpointAddress ModifyEndpointAddress(ContractDescription contractDescription, EndpointAddress proposedEndpointAddress);

        IList<ServiceEndpoint> CreateAlternateEndpoints(ServiceDescription serviceDescription, IList<ServiceEndpoint> existingEndpoints);
    }
}
