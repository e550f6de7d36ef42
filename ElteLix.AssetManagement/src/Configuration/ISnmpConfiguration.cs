/*
 * SNMP defaults for port and community, plus request timeout, retry count and ping delay as plain
 * integers with no unit fixed here, and a set of protocol configurations.
 */
using ElteLix.AssetManagement.Library.Snmp;

namespace ElteLix.AssetManagement.Configuration
{
    public interface ISnmpConfiguration
    {
        int                         DefaultPort { get; }
        string                      DefaultCommunity { get; }
        int                         RequestTimeout { get; }
        int                         RequestRetries { get; }
        int                         PingRequestDelay { get; }

        ISnmpProtocolConfigurations ProtocolConfigurations { get; }
    }
}
