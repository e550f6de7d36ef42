namespace ElteLix.AssetManagement.Snmp
{
    /// <summary>
    /// All SNMP get events of a profile run: the starts and the responses, for values and tables.
    /// </summary>
    public interface IAssetSnmpGetEvents : IAssetSnmpGetValueStartedEvent, IAssetSnmpGetTableStartedEvent, IAssetSnmpOnValueResponseReceived, IAssetSnmpOnTableResponseReceived
    {
    }
}
