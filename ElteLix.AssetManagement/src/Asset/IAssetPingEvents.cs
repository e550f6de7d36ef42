/*
 * Adds a ping-completed event on top of the inherited no-reply event.
 */
using System;

namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetPingEvents  : IAssetNotRespondedToPing
    {
        event EventHandler<AssetDiscoveryOperationCompletedEventArgs>   AssetPingingCompleted;
    }
}
