using System;
using System.Runtime.Serialization;
using ElteLix.Communications.Contracts;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Describes the plugin identified to be disabled.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.securerelease.example/SecureRelease/Contracts")]
    public class DisablePluginRequest : BasePropertyStorageDataContract
    {
        /// <summary>
        /// Leaves PluginInformation null. Because the member is required, a received message
        /// without it fails to deserialize.
        /// </summary>
        public DisablePluginRequest()
            : this(default(PluginInformation))
        {
        }

        /// <summary>
        /// The value is stored as given, with no null check.
        /// </summary>
        public DisablePluginRequest(PluginInformation pluginInformation)
        {
            this.PluginInformation = pluginInformation;
        }

        /// <summary>
        /// Gets or sets Plugin Information for the plugin to be disabled.
        /// </summary>
        [DataMember(IsRequired = true)]
        public PluginInformation PluginInformation { get; set; }
    }
}
