/*
 * A collector that can decline to run after checking asset data first.
 */
namespace ElteLix.AssetManagement.Asset
{
    public interface IFilteredAssetDataCollector : IAssetDataCollector
    {
        bool CanExecuteCollection(IAssetData assetData);
    }

}
