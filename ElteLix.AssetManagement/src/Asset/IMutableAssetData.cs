/*
 * Writable asset data: the indexer gains a setter, and Clear and Remove are added.
 */
namespace ElteLix.AssetManagement.Asset
{
    public interface IMutableAssetData : IAssetData
    {
        new object  this[string key] { get; set; }

        void        Clear();
        void        Remove(string key);
    }
}
