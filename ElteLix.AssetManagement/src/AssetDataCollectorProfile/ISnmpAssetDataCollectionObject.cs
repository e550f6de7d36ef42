/*
 * Internal contracts that describe one SNMP value by name, object identifier, data type, display
 * hint and type name.
 */
namespace ElteLix.AssetManagement.AssetDataCollectorProfile
{
    interface ISnmpAssetDataCollectionObject
    {
        string name { get; }
        string objectidentifier { get; }
        string datatype { get; }
        string displayhint { get; }
        string typename { get; }
    }

    interface ISnmpAssetDataValueCollectionObject : ISnmpAssetDataCollectionObject
    {
        /// <summary>
        /// Either Collect or Ignore, taken from the SnmpValueAlreadycollected enum.
        /// </summary>
        SnmpValueAlreadycollected alreadycollected { get; }
    }
}
