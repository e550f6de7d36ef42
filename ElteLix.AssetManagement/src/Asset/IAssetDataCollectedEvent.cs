/*
 * Exposes the AssetDataCollected event, with AssetDataCollectedEventArgs, to subscribers.
 */
using System;

namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetDataCollectedEvent
    {
        event EventHandler<AssetDataCollectedEventArgs> AssetDataCollected;
    }

}
