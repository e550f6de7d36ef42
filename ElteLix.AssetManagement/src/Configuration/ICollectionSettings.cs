/*
 * Collection-wide settings: a concurrency limit, a hostname-lookup switch, and global variables
 * supplied as asset data.
 */
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Library.SimpleExpressionEvaluator;

namespace ElteLix.AssetManagement.Configuration
{
    public interface ICollectionSettings
    {
        int             ConcurrencyLimit { get; }

        bool            DisableHostnameLookup { get; }

        IAssetData      GlobalVariables { get; }
    }
}
