/*
 * Process-wide static switches read by the factory and the OID collectors, plus a null-or-empty
 * test for asset data.
 */
using System.Linq;
using ElteLix.AssetManagement.Asset;

namespace ElteLix.AssetManagement.Snmp
{
    public static class SnmpAssetDataCollectorSettings
    {
        public static bool IsProfileDebugging = false;

        public static IAssetData PreConfiguredAssetData = AssetData.Empty;

        public static bool IsNullOrEmpty(this IAssetData assetData)
        {
            // Null counts as empty; otherwise the data is enumerated to count its entries.
            return assetData == null || assetData.Count() == 0;
        }
    }
}
