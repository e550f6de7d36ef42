/*
 * A named collector step takes an asset, the data gathered so far and the configuration, and
 * returns mutable data.
 */
using ElteLix.AssetManagement.Configuration;

namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetDataCollector
    {
        string Name { get; }

        IMutableAssetData Collect(IAsset asset, IAssetData assetDataCollectedSoFar, IAssetManagementConfiguration configuration);
    }
}
