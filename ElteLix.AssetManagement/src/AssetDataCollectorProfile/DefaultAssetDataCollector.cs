using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.Logging;

// ReSharper disable once CheckNamespace
namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
	/// <summary>
	/// DefaultAssetDataCollector is the default instance when no custom implementation defined <seealso cref="IAssetDataCollector"/>
	/// </summary>
	internal class DefaultAssetDataCollector : IAssetDataCollector
	{
		/// <summary>
		/// Single shared instance used as the fallback whenever a custom collector type cannot be
		/// loaded or does not implement IAssetDataCollector.
		/// </summary>
		public static readonly DefaultAssetDataCollector Instance = new DefaultAssetDataCollector();

		/// <summary>
		/// Private so Instance stays the only object of this type.
		/// </summary>
		private DefaultAssetDataCollector()
		{
		}

		/// <summary>
		/// Name of custom collector, used in 'Collects' SNMP tagging
		/// </summary>
		public string Name => "Default Asset Data Collector";

		/// <summary>
		/// Collect data from asset;
		/// There is no custom implementation so no data will be collected
		/// </summary>
		/// <param name="asset">asset being collected</param>
		/// <param name="assetData">current asset data being collected (only that collected by the same collector)</param>
		/// <param name="configuration"></param>
		/// <returns></returns>
		IMutableAssetData IAssetDataCollector.Collect(IAsset asset, IAssetData assetData, IAssetManagementConfiguration configuration)
		{
			Logger.Log($"[{nameof(DefaultAssetDataCollector)}] (IAssetDataCollector.Collect) The default asset data collector is being executed");
			// Empty result means nothing is merged into the asset data, so a failed custom
			// collector leaves collection otherwise unaffected.
			return AssetData.Empty;
		}
	}
}
