using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// <para>Represents a response to list installed plugins.</para>
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class ListPluginsResponse : BasePropertyStorageDataContract
    {
        /// <summary>
        /// <para>Initializes a new instance of <see cref="ListPluginsResponse"/>.</para>
        /// </summary>
        public ListPluginsResponse()
            : this(new List<PluginInformation>())
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of <see cref="ListPluginsResponse"/>.</para>
        /// </summary>
        /// <param name="plugins">A list of plugin information object.</param>
        public ListPluginsResponse(IList<PluginInformation> plugins)
        {
            // The list is stored by reference. Passing null leaves Plugins null, while the
            // parameterless constructor supplies an empty list.
            Plugins = plugins;
        }

        /// <summary>
        /// <para>Gets or sets the list of plugin information objects.</para>
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<PluginInformation> Plugins { get; set; }
    }
}
