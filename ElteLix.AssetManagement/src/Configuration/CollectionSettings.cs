/*
 * Holds collection settings that are set at construction and changeable only by subclasses through
 * protected setters; the parameterless constructor chains with a concurrency limit of 10 and
 * hostname lookup not disabled, and global variables start as AssetData.Empty.
 */
using ElteLix.AssetManagement.Asset;

namespace ElteLix.AssetManagement.Configuration
{
    /// <summary>
    /// Implements ICollectionSettings.
    /// </summary>
    public class CollectionSettings : ICollectionSettings
    {
        public const int DefaultConcurrencyLimit = 10;
        public const bool DefaultDisableHostnameLookup = false;

        public CollectionSettings() : this(DefaultConcurrencyLimit, DefaultDisableHostnameLookup)
        { }

        public CollectionSettings(int concurrentcyLimit, bool disableHostnameLookup)
        {
            // Stored as given with no range check, so zero or negative limits pass through
            // unchanged.
            ConcurrencyLimit = concurrentcyLimit;
            DisableHostnameLookup = disableHostnameLookup;
            GlobalVariables = AssetData.Empty;
        }

        public int ConcurrencyLimit { get; protected set; }
        public bool DisableHostnameLookup { get; protected set; }
        public IAssetData GlobalVariables { get; protected set; }
    }
}
