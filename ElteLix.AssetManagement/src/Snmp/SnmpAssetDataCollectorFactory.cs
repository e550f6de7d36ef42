/*
 * Creates SNMP value and table collectors, returning the plain collectors normally and the OID
 * variants, which publish events around collection, when
 * SnmpAssetDataCollectorSettings.IsProfileDebugging is set.
 */
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.AssetDataCollectorProfile;

namespace ElteLix.AssetManagement.Snmp
{
    internal static class SnmpAssetDataCollectorFactory
    {
        internal static ISnmpAssetDataCollector GetValuesCollector(SnmpValuesMode collectionType, string community)
        {
            if (!SnmpAssetDataCollectorSettings.IsProfileDebugging)
            {
                return new SnmpAssetDataValueCollector(collectionType, community);
            }

            return new SnmpAssetDataValueOIDCollector(collectionType, community);
        }

        internal static ISnmpAssetDataCollector GetTableCollector(string key, string tableKey, bool ignoreIfAlreadyCollected, string community)
        {
            if (!SnmpAssetDataCollectorSettings.IsProfileDebugging)
            {
                return new SnmpAssetDataTableCollector(key, new ObjectIdentifier(tableKey), ignoreIfAlreadyCollected, community);
            }

            // The debug table collector takes no ignoreIfAlreadyCollected; its constructor passes
            // false to the base.
            return new SnmpAssetDataTableOIDCollector(key, new ObjectIdentifier(tableKey), community);
        }
    }
    
}
