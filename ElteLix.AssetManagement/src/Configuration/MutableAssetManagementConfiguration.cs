/*
 * Holds an editable configuration. Its collection and SNMP settings are exposed both as their
 * mutable types and, through explicit interface members, as the read-only interfaces.
 */
namespace ElteLix.AssetManagement.Configuration
{
    /// <summary>
    /// A mutable implementation of <seealso cref="ElteLix.AssetManagement.Configuration.IAssetManagementConfiguration"/>
    /// </summary>
    public class MutableAssetManagementConfiguration : IAssetManagementConfiguration
    {
        /// <summary>
        /// Copies interface settings into new mutable objects, so later edits here do not reach the
        /// source; a null argument yields default values through those copy constructors.
        /// </summary>
        public MutableAssetManagementConfiguration(ICollectionSettings collectionSettings, ISnmpConfiguration snmpConfiguration)
            : this(new MutableCollectionSettings(collectionSettings), new MutableSnmpConfiguration(snmpConfiguration))
        {
        }

        public MutableAssetManagementConfiguration(MutableCollectionSettings collectionSettings, MutableSnmpConfiguration snmpConfiguration)
        {
            CollectionSettings = collectionSettings;
            SnmpConfiguration = snmpConfiguration;
        }

        public MutableCollectionSettings CollectionSettings { get; set; }

        /// <summary>
        /// Returns the same object as the public property, so edits made through it are visible to
        /// code reading the interface.
        /// </summary>
        ICollectionSettings IAssetManagementConfiguration.CollectionSettings
        {
            get { return CollectionSettings; }
        }

        public MutableSnmpConfiguration SnmpConfiguration { get; set; }
        ISnmpConfiguration IAssetManagementConfiguration.SnmpConfiguration
        {
            get { return SnmpConfiguration; }
        }

        public Library.Instrumentation.IInstrumentation Instrumentation { get; set; }
    }
}
