/*
 * Adds a version code and version-specific sub-configurations, community-based for V1 and
 * user-based for V3, to the common named configuration contract.
 */
namespace ElteLix.AssetManagement.Library.Snmp
{
    public enum SnmpVersion { V1, V2, V2U, V3 }
    public interface ISnmpProtocolConfiguration : ICommonConfigurationProperties
    {
        SnmpVersion VersionCode { get; }
        IV1SnmpProtocolConfiguration V1SnmpProtocolConfiguration { get; }
        IV3SnmpProtocolConfiguration V3SnmpProtocolConfiguration { get; }
    }
}
