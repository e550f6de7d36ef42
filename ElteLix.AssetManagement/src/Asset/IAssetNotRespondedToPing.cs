/*
 * Exposes the AssetNotRespondedToPing event, whose arguments are AssetDataEventArgs.
 */
using System;

namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetNotRespondedToPing
    {
        event EventHandler<AssetDataEventArgs>   AssetNotRespondedToPing;
    }

}
