/*
 * Serves the built-in default configuration. Every instance hands out the same static settings
 * objects, and Clone turns them into a MutableAssetManagementConfiguration that can be edited
 * without touching these shared defaults.
 */
using System;

namespace ElteLix.AssetManagement.Configuration
{
    /// <summary>
    /// Implementation of <see cref="IAssetManagementConfiguration"/> that is immutable.
    /// </summary>
    public sealed class DefaultAssetManagementConfiguration : IAssetManagementConfiguration, ICloneable
    {
        /// <summary>
        /// Static, so all instances share these objects; only Instrumentation is held per instance.
        /// </summary>
        private static readonly ICollectionSettings collectionSettings = new CollectionSettings();
        private static readonly ISnmpConfiguration snmpConfiguration = new SnmpConfiguration();
        private static readonly IWebConfiguration webConfiguration = new WebConfiguration();
        
        object ICloneable.Clone()
        {
            return Clone();
        }
        public MutableAssetManagementConfiguration Clone()
        {
            // Only the collection and SNMP settings are passed on; the web settings and
            // Instrumentation are not part of the copy.
            return new MutableAssetManagementConfiguration(this.CollectionSettings, this.SnmpConfiguration);
        }

        public ICollectionSettings CollectionSettings
        {
            get { return collectionSettings; }
        }

        public ISnmpConfiguration SnmpConfiguration
        {
            get { return snmpConfiguration; }
        }

        public IWebConfiguration WebConfiguration
        {
            get { return webConfiguration; }
        }

        public Library.Instrumentation.IInstrumentation Instrumentation { get; set; }
    }
}
