/*
 * Holds an asset's addresses. SetAddress stores one, GetAddress<T> fetches one by address type,
 * and the interface also enumerates them all.
 */
using System.Collections;
using System.Collections.Generic;

namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetAddressing : IEnumerable<IAssetAddress>
    {
        void SetAddress(IAssetAddress assetAddress);
        T GetAddress<T>() where T : IAssetAddress;

        string      Hostname { get; }
        System.Net.IPAddress  IPAddress { get; }
    }
}
