/*
 * Contract for discovering assets from an IAssetProvider. It can be cancelled through a shared
 * token source, raises operation, data-collected and ping events, and counts the discovered
 * assets. IAssetNotRespondedToPing is inherited twice, but C# yields a single event.
 */
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Configuration;

namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetDiscovery : IOperationCancelable,
                                       IOperationEvents,
                                       IAssetDataCollectedEvent,
                                       IAssetPingEvents,
                                       IAssetNotRespondedToPing
    {
        void Discover(IAssetProvider assetProvider);
        
        int DiscoveredAssets { get; }
    }
}
