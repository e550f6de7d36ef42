/*
 * Turns asset data, together with its asset and earlier data, into mutable data.
 */
namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetDataProcessor
    {
        IMutableAssetData   Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar);
    }
}
