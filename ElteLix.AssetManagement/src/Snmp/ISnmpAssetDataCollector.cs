/*
 * Extends the asset data collector with requests to collect an SNMP object under a key, optionally
 * with a value converter and a flag to skip objects already collected.
 */
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.Asset;

namespace ElteLix.AssetManagement.Snmp
{
    public interface ISnmpAssetDataCollector : IAssetDataCollector
    {
        void CollectObject(string key, ObjectIdentifier objectIdentifier);

        void CollectObject(string key, ObjectIdentifier objectIdentifier, ISnmpVariableConverter converter, bool ignoreIfAlreadyCollected = false);
    }
}
