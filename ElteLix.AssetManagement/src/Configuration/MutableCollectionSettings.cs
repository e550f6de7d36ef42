/*
 * Holds editable collection settings, built from the CollectionSettings defaults or copied from
 * any ICollectionSettings.
 */
using ElteLix.AssetManagement.Asset;

namespace ElteLix.AssetManagement.Configuration
{
    /// <summary>
    /// Mutable class for storing collection settings of an asset profile.
    /// </summary>
    public class MutableCollectionSettings : ICollectionSettings
    {
        public MutableCollectionSettings()
            : this(CollectionSettings.DefaultConcurrencyLimit, CollectionSettings.DefaultDisableHostnameLookup)
        {
        }

        public MutableCollectionSettings(int concurrentcyLimit, bool disableHostnameLookup)
        {
            ConcurrencyLimit = concurrentcyLimit;
            DisableHostnameLookup = disableHostnameLookup;
            // GlobalVariables starts as AssetData.Empty rather than null.
            GlobalVariables = AssetData.Empty;
        }

        /// <summary>
        /// Chains to the default constructor first, so a null source leaves every default in place.
        /// </summary>
        public MutableCollectionSettings(ICollectionSettings collectionSettings)
            : this()
        {
            if (collectionSettings != null)
            {
                ConcurrencyLimit = collectionSettings.ConcurrencyLimit;
                DisableHostnameLookup = collectionSettings.DisableHostnameLookup;

                if (collectionSettings.GlobalVariables != null)
                {
                    // Only a non-null source value replaces Empty, and it is wrapped in a new
                    // AssetData instance rather than assigned directly.
                    GlobalVariables = new AssetData(collectionSettings.GlobalVariables);
                }
            }
        }

        public int ConcurrencyLimit { get; set; }

        public bool DisableHostnameLookup { get; set; }

        public IAssetData GlobalVariables { get; set; }
    }
}
