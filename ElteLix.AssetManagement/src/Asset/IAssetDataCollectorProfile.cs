/*
 * Contract for a named, versioned profile that owns a set of collectors and gathers data for one
 * target. It raises data-collected and operation events, and ICloneable lets callers copy a
 * profile.
 */
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetDataCollectorProfile : IAssetDataCollectedEvent, IOperationEvents, ICloneable
    {
        string              Name { get; }
        
        Version             Version { get; }
        
        IEnumerable<IAssetDataCollector>    Collectors { get; }


        /// <summary>
        /// The three overloads differ only in how the target is given: an address string, an asset
        /// or an asset provider. Configuration and cancellation source both default to null.
        /// </summary>
        IAssetData          Collect(string networkAddress, IAssetManagementConfiguration configuration = null, CancellationTokenSource cancellationTokenSource = null);
        IAssetData          Collect(IAsset asset, IAssetManagementConfiguration configuration = null, CancellationTokenSource cancellationTokenSource = null);
        IAssetData          Collect(IAssetProvider assetProvider, IAssetManagementConfiguration configuration = null, CancellationTokenSource cancellationTokenSource = null);
    }
}
