/*
 * Holds the state of one SNMP ping as plain settable properties: target address, message, asset,
 * resend point and count, discovery report, configuration name and SNMPv3 discovery progress.
 */
namespace ElteLix.AssetManagement.Snmp
{
	using Asset;
	using Library.Snmp;
	using Lextm.SharpSnmpLib.Messaging;

	internal class SnmpAssetPingMessage : ISnmpPingMessage
	{
		public ISnmpAssetAddress AssetAddress { get; set; }

		public ISnmpMessage Message { get; set; }

		public IAsset Asset { get; set; }

		public int ResendAt { get; set; }

		public int ResendCount { get; set; }

		public ReportMessage DiscoveryData { get; set; }

		public string ConfigurationName { get; set; }

		public int V3DiscoveryCount { get; set; }

		public bool DoingV3GetEngineBoots { get; set; }
	}
}
