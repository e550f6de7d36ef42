/*
 * Event argument types for asset events: a base carrying the asset, a subclass adding the
 * collected data, and discovery completion and progress arguments that add asset counts to the
 * library's operation event arguments.
 */
using System;
using ElteLix.AssetManagement.Library;

namespace ElteLix.AssetManagement.Asset
{
    public class AssetDataEventArgs : EventArgs
    {
        public IAsset Asset { get; set; }
    }

    public class AssetDataCollectedEventArgs : AssetDataEventArgs
    {
        /// <summary>
        /// Leaves Asset and AssetData null until they are set through the properties.
        /// </summary>
        public AssetDataCollectedEventArgs()
        {
        }

        public AssetDataCollectedEventArgs(IAsset asset, IAssetData assetData)
        {
            Asset = asset;
            AssetData = assetData;
        }

        public IAssetData AssetData { get; set; }
    }

    public class AssetDiscoveryOperationCompletedEventArgs : OperationCompletedEventArgs
    {
        public AssetDiscoveryOperationCompletedEventArgs(object context, object operation)
            : base(context, operation)
        {
        }

        /// <summary>
        /// The constructor sets neither count, so both stay 0 until assigned.
        /// </summary>
        public int DiscoveredAssets { get; set; }

        public int Total { get; set; }
    }

    public class AssetDiscoveryOperationProgressEventArgs : OperationProgressEventArgs
    {
        /// <summary>
        /// Passes the library progress arguments to the base constructor and adds only the
        /// discovered count.
        /// </summary>
        public AssetDiscoveryOperationProgressEventArgs(OperationProgressEventArgs operationProgressEventArgs, int discoveredAssets)
            : base(operationProgressEventArgs)
        {
            DiscoveredAssets = discoveredAssets;
        }

        public int DiscoveredAssets { get; set; }
    }
}
