/*
 * Version 1 configuration contract: the common named properties plus a community string.
 */
namespace ElteLix.AssetManagement.Library.Snmp
{
    public interface IV1SnmpProtocolConfiguration : ICommonConfigurationProperties
    {
        string Community { get; }
    }
}
