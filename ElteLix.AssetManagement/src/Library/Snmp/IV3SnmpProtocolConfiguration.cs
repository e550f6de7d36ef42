/*
 * Version 3 configuration contract: context, read user, and authentication and privacy protocol
 * names with their phrases, added to the common properties.
 */
namespace ElteLix.AssetManagement.Library.Snmp
{
    public interface IV3SnmpProtocolConfiguration : ICommonConfigurationProperties
    {
        string Context { get; }
        string ReadUser { get; }
        string AuthenticationProtocol { get; }
        string AuthenticationPhrase { get; }
        string PrivacyProtocol { get; }
        string PrivacyPhrase { get; }
    }
}
