using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// <para>Represents contract plugin information.</para>
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class PluginInformation : BasePropertyStorageDataContract
    {
        /// <summary>
        /// <para>Initializes a new instance of <see cref="PluginInformation"/>.</para>
        /// </summary>
        public PluginInformation()
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of <see cref="PluginInformation"/>.</para>
        /// </summary>
        /// <param name="pluginName">The name of the plugin.</param>
        /// <param name="pluginVersion">The version of the plugin.</param>
        /// <param name="serverInterfaceVersion">The version of the server interface supported by the plugin.</param>
        public PluginInformation(string pluginName, Version pluginVersion, Version serverInterfaceVersion)
            : this(pluginName, pluginVersion, serverInterfaceVersion, new Dictionary<JobOperation, IList<JobSource>>())
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of <see cref="PluginInformation"/>.</para>
        /// </summary>
        /// <param name="pluginName">The name of the plugin.</param>
        /// <param name="pluginVersion">The version of the plugin.</param>
        /// <param name="serverInterfaceVersion">The version of the server interface supported by the plugin.</param>
        /// <param name="jobSources">The job sources supported by the plugin.</param>
        public PluginInformation(string pluginName, Version pluginVersion, Version serverInterfaceVersion, IDictionary<JobOperation, IList<JobSource>> jobSources)
        {
            // All four values are stored as given, with no null checks.
            PluginName = pluginName;
            PluginVersion = pluginVersion;
            ServerInterfaceVersion = serverInterfaceVersion;
            // The dictionary is stored by reference, so later changes by the caller show up here.
            // The three-argument overload passes an empty dictionary, while the parameterless
            // constructor leaves JobSources null.
            JobSources = jobSources;
            // A plugin built through this constructor starts enabled. The parameterless
            // constructor also leaves Disabled false through the bool default.
            Disabled = false;
        }

        /// <summary>
        /// Gets or sets the job sources.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IDictionary<JobOperation, IList<JobSource>> JobSources { get; set; }
        
        /// <summary>
        /// Gets or sets the name of the plugin.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string PluginName { get; set; }

        /// <summary>
        /// Gets or sets the the version of the plugin.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Version PluginVersion { get; set; }

        /// <summary>
        /// Gets or sets the version of the server interface supported by the plugin.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Version ServerInterfaceVersion { get; set; }

        /// <summary>
        /// Gets or sets the disabled state of the plugin.
        /// </summary>
        [DataMember(IsRequired = false, Order = 2)]
        public bool Disabled { get; set; }
    }
}
