/*
 * Web request settings: default port, timeout and retry count, all read-only integers.
 */
using ElteLix.AssetManagement.Library.Snmp;

namespace ElteLix.AssetManagement.Configuration
{
    public interface IWebConfiguration
    {
        int         DefaultPort { get; }
        int         RequestTimeout { get; }
        int         RequestRetries { get; }
    }
}
