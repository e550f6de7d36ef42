using ElteLix.AssetManagement.Configuration;

namespace ElteLix.AssetManagement.Asset
{
    /// <summary>
    /// Base class for all asset data collectors
    /// </summary>
    public abstract class AbstractAssetDataCollector : IAssetDataCollector
    {
        /// <summary>
        /// Builds data for the asset. configuration supplies collector settings.
        /// </summary>
        public abstract IMutableAssetData Collect(IAsset asset, IAssetData assetData, IAssetManagementConfiguration configuration);

        protected AbstractAssetDataCollector()
        {
        }

        /// <summary>
        /// Name defaults to null when the parameterless constructor is used.
        /// </summary>
        protected AbstractAssetDataCollector(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Gets the name of the asset data collector
        /// </summary>
        public string Name { get; set; }
    }
}
