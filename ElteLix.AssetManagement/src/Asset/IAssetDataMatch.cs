/*
 * A predicate that decides whether a set of asset data matches.
 */
namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetDataMatch
    {
        bool IsMatch(IAssetData assetData);
    }
}
