using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;

namespace ElteLix.Communications.Extensions
{
    /// <summary>
    /// A duplex channel factory whose client endpoint comes from the configuration file of the
    /// assembly that holds the callback object (e.g. ElteLix.SecureRelease.Library.dll.config), so a
    /// library carries its own endpoints; without such a file the application's configuration is
    /// read, as DuplexChannelFactory does.
    /// </summary>
    public class CustomDuplexChannelFactory<TChannel> : DuplexChannelFactory<TChannel>
    {
        public CustomDuplexChannelFactory(object callbackObject, string endpointConfigurationName)
            : base(callbackObject)
        {
            string assemblyPath = callbackObject.GetType().Assembly.Location;
            Configuration configuration = File.Exists(assemblyPath + ".config")
                ? ConfigurationManager.OpenExeConfiguration(assemblyPath)
                : ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            ServiceModelSectionGroup serviceModel = ServiceModelSectionGroup.GetSectionGroup(configuration);

            ChannelEndpointElement endpointElement = serviceModel.Client.Endpoints
                .Cast<ChannelEndpointElement>()
                .FirstOrDefault(element => element.Name == endpointConfigurationName);
            if (endpointElement == null)
            {
                throw new InvalidOperationException(string.Format("No client endpoint named '{0}' in '{1}'.", endpointConfigurationName, configuration.FilePath));
            }

            BindingCollectionElement bindingCollection = serviceModel.Bindings[endpointElement.Binding];
            Binding binding = (Binding)Activator.CreateInstance(bindingCollection.BindingType);
            IBindingConfigurationElement bindingElement = bindingCollection.ConfiguredBindings
                .FirstOrDefault(element => element.Name == endpointElement.BindingConfiguration);
            if (bindingElement != null)
            {
                bindingElement.ApplyConfiguration(binding);
            }

            this.InitializeEndpoint(binding, new EndpointAddress(endpointElement.Address));
        }
    }
}
