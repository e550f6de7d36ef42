/*
 * Internal view of one SNMP ping: the target asset and its address, the message, resend position
 * and count, settable discovery data and configuration name, plus SNMPv3 discovery state.
 */
using ElteLix.AssetManagement.Asset;
using Lextm.SharpSnmpLib.Messaging;

namespace ElteLix.AssetManagement.Library.Snmp
{
    internal interface ISnmpPingMessage
    {
        ISnmpAssetAddress AssetAddress { get; }
        ISnmpMessage Message { get; }
        IAsset Asset { get; }
        int ResendAt { get; }
        ReportMessage DiscoveryData { get; set; }
        int ResendCount { get; }
        string ConfigurationName { get; set; }
        int V3DiscoveryCount { get; }
        bool DoingV3GetEngineBoots { get; }
    }
}
