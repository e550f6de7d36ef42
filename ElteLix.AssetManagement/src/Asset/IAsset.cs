/*
 * Contract for an asset: its enumerable addresses plus settable collected data.
 */
using System.Collections;
using System.Collections.Generic;

namespace ElteLix.AssetManagement.Asset
{
    public interface IAsset : IAssetAddressing, IEnumerable<IAssetAddress>
    {
        IAssetData  Data { get; set; }
    }
}
