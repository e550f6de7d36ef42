using System;
using System.Runtime.Serialization;
using ElteLix.Communications.Contracts;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Describes the plugin identified to be removed.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.securerelease.example/SecureRelease/Contracts")]
    public class UninstallPluginRequest : BasePropertyStorageDataContract
    {
        /// <summary>
        /// Leaves PluginInformation null. Because the member is required, a received message
        /// without it fails to deserialize.
        /// </summary>
        public UninstallPluginRequest()
            : this(default(PluginInformation))
        {
        }

        /// <summary>
        /// The value is stored as given, with no null check.
        /// </summary>
        public UninstallPluginRequest(PluginInformation pluginInformation)
        {
            this.PluginInformation = pluginInformation;
        }

        /// <summary>
        /// Gets or sets Plugin Information for the plugin to be removed.
        /// </summary>
        [DataMember(IsRequired = true)]
        public PluginInformation PluginInformation { get; set; }
    }
}
