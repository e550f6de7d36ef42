/*
 * Collects the RFC 1213 interface and IP address tables over SNMP and picks one MAC address from
 * them. Collect merges both tables, passes them with the asset's SNMP address to FindMacAddress,
 * and returns the merged data with 'Asset.MacAddress' added, or empty data when no address is
 * found. FindMacAddress keeps only interfaces whose address, without separators, is 12 hex digits
 * and is neither all zeros nor all F's. When more than one such interface exists, it prefers the
 * one bound to the agent's IP, then an 'eth' interface, then the first joined row. Otherwise it
 * falls back to the first valid interface.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Collectors;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
    /// <summary>
    /// Generic SNMP based data source for the Mac Address for network printing devices.
    /// </summary>
    public class MacAddress : AbstractAssetDataCollector, IXmlDocumentation
    {
        /// <summary>
        /// Creates a new instance of the <see cref="MacAddress"/> class.
        /// </summary>
        public MacAddress()
            : base("Unique Identifier (MacAddress)")
        {
        }

        /// <summary>
        /// Attempts to "intelligently" select the most appropriate Mac Address for inclusion in the provided data.
        /// </summary>
        /// <param name="snmpAssetAddress">The SNMP address used to communicate with the asset.</param>
        /// <param name="networkData">The collected 'ifTable' and 'ipAddrTable' data.</param>
        /// <returns>The selected Mac Address, or null if none could be found.</returns>
        internal static string FindMacAddress(ISnmpAssetAddress snmpAssetAddress, IAssetData networkData)
        {
            // The SNMP address is used only on the path with more than one valid interface and an
            // IP table.
            ArgumentValidator.ValidateArgumentNotNull("networkData", networkData);

            string macAddress = null;

            var ifDt = networkData.GetValueOrDefault<DataTable>("#ifTable");
            if (ifDt != null && ifDt.Rows.Count > 0)
            {
                // Rows without an ifPhysAddress are dropped before the address is normalized.
                var ifMacs = ifDt.AsEnumerable().Where(ifEntry => !string.IsNullOrEmpty(ifEntry.Field<string>("ifPhysAddress")))
                        .Where(ifEntry =>
                        {
                            // Dots, colons and dashes are removed before the check, e.g.
                            // "00-1a-2b-3c-4d-5e" becomes "001A2B3C4D5E" and passes, while
                            // "00:00:00:00:00:00" becomes "000000000000" and is rejected.
                            var mac = ifEntry.Field<string>("ifPhysAddress").Replace(".", string.Empty).Replace(":", string.Empty).Replace("-", string.Empty).ToUpperInvariant();
                            return !BadMacAddresses.Contains(mac) && MacAddressMatch.IsMatch(mac);
                        }).ToList();
                // With exactly one valid interface the join is skipped, and the fallback below
                // picks it.
                if (ifMacs.Count > 1)
                {
                    // Now see if we can associate more than one valid MAC with the specific IP to use on the Agent...
                    var ipTable = networkData.GetValueOrDefault<DataTable>("#ipAddrTable");
                    if (ipTable != null && ipTable.Rows.Count > 0)
                    {
                        // This is an inner join on interface index, so an interface with two IP
                        // addresses gives two records and an interface with no IP gives none.
                        var joined = ifMacs
                            .Join(
                                ipTable.AsEnumerable(),
                                o => o.Field<int?>("ifIndex"),
                                i => i.Field<int?>("ipAdEntIfIndex"),
                                (o, i) => new { ipAdEntAddr = i.Field<string>("ipAdEntAddr"), ifDescr = o.Field<string>("ifDescr"), ifType = o.Field<string>("ifType"), ifPhysAddress = o.Field<string>("ifPhysAddress") }
                            ).ToList();
                        if (joined.Count >= 1)
                        {
                            // The agent IP text is compared with ipAdEntAddr by exact string
                            // equality.
                            var agentIpAddress = snmpAssetAddress.EndPoint.Address.ToString();
                            var record = joined.FirstOrDefault(i => i.ipAdEntAddr.Equals(agentIpAddress)); // Try and find a record that is the same as the Agent IP (most likely mac to use)...
                            if (record == null)
                            {
                                record = joined.FirstOrDefault(i => i.ifDescr.StartsWith("eth")) ?? joined.FirstOrDefault(); // ..otherwise next best alternative ('ethX' interfaces), and/or first in list.
                            }

                            // The raw ifPhysAddress is returned, keeping its separators, not the
                            // normalized form used for the checks.
                            if (record != null) macAddress = record.ifPhysAddress;
                        }
                    }
                }

                // This fallback also covers a missing IP table and a join that matched nothing,
                // and it returns the first valid interface in table order.
                if (macAddress == null && ifMacs.Count >= 1)
                {
                    macAddress = ifMacs.FirstOrDefault()?.Field<string>("ifPhysAddress");
                }
            }

            return macAddress;
        }

        /// <inheritdoc />
        public override IMutableAssetData Collect(IAsset asset, IAssetData assetDataCollectedSoFar, IAssetManagementConfiguration configuration)
        {
            // The interface table and the IP address table are merged into one set, so both reach
            // FindMacAddress and are returned with the MAC.
            var networkData = NetworkInterfaceTableCollector.Collect(asset, assetDataCollectedSoFar, configuration)
                                .Merge(IpAddressTableCollector.Collect(asset, assetDataCollectedSoFar, configuration));

            // The cast throws when the asset does not implement IAssetAddressing.
            var macAddress = FindMacAddress(((IAssetAddressing)asset).GetAddress<ISnmpAssetAddress>(), networkData);
            if (macAddress != null)
            {
                networkData.AddValue("Asset.MacAddress", macAddress);
                return networkData;
            }

            // When no MAC is found, the collected tables are discarded as well and empty data is
            // returned.
            return AssetData.Empty;
        }

        /// <inheritdoc />
        public XElement XmlDocumentation
        {
            get
            {
                // Name and the two nested collectors are listed so the generated documentation
                // mirrors the data that Collect gathers.
                return XmlDocumentationExtensions.XmlDocumentationElement("MacAddress")
                        .XmlDocumentationAdd(new XElement("Name", Name))
                        .XmlDocumentationAdd(new XElement("Description", "Gets 'ifTable' and 'ipAddrTable' tables as defined in RFC 1213. "))
                        .XmlDocumentationAdd(new XElement(
                            "Elements")
                                .XmlDocumentationAdd(XmlDocumentationExtensions.XmlDocumentation(new Filter[0]))
                                .XmlDocumentationAdd(XmlDocumentationExtensions.XmlDocumentationElement("SnmpAssetDataCollector")
                                    .XmlDocumentationAdd(new XElement(
                                        "Elements")
                                            .XmlDocumentationAdd(XmlDocumentationExtensions.XmlDocumentation(ObjectExtensions.As<IXmlDocumentation>(NetworkInterfaceTableCollector)))
                                            .XmlDocumentationAdd(XmlDocumentationExtensions.XmlDocumentation(ObjectExtensions.As<IXmlDocumentation>(IpAddressTableCollector))))))
                        .XmlDocumentationAdd(new XElement("Comment",
                            "Gets 'ifTable' and 'ipAddrTable' tables as defined in RFC 1213. " +
                            "These are used to determine which is the most appropriate Mac Address to be returned, " +
                            "by default we attempt to find the IpAddress used to communicate with the asset and find its associated Mac Address. " +
                            "If no such IpAddress can be found then we default to the first available interface which can be used for Ethernet communications. " +
                            "If we still fail to find a Mac Address the first non-blank record will be selected, if no Mac Address where loaded " +
                            "this should result in the collection being aborted."));
            }
        }

        /// <summary>
        /// Private data.
        /// </summary>
        private static readonly string[] BadMacAddresses = { "000000000000", "FFFFFFFFFFFF" };
        /// <summary>
        /// The pattern is anchored and needs exactly 12 hex characters, so it is applied only after
        /// the separators are removed.
        /// </summary>
        private static Regex MacAddressMatch = new Regex(@"^([a-fA-F0-9]){12}$", RegexOptions.Compiled);

        /// <summary>
        /// ifIndex is read as an int so that it can act as the join key against ipAdEntIfIndex.
        /// </summary>
        private static readonly ISnmpAssetDataCollector NetworkInterfaceTableCollector = SnmpAssetDataCollector.GetTable(@"#ifTable", @"1.3.6.1.2.1.2.2.1")
                                                                                        .Column<int>("1", "ifIndex")
                                                                                        .Column("2", "ifDescr")
                                                                                        .Column("3", "ifType")
                                                                                        .Column("6", "ifPhysAddress", "1x:");

        /// <summary>
        /// ipAdEntIfIndex is the int join key, and ipAdEntAddr is compared with the agent IP.
        /// </summary>
        private static readonly ISnmpAssetDataCollector IpAddressTableCollector = SnmpAssetDataCollector.GetTable(@"#ipAddrTable", @"1.3.6.1.2.1.4.20.1")
                                                                                    .Column("1", "ipAdEntAddr").Column<int>("2", "ipAdEntIfIndex");
    }
}
