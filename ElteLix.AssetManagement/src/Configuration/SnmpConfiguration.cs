/*
 * Holds SNMP settings fixed at their defaults: port 161, community "public", timeout 2000, 3
 * retries, ping delay 20, and protocol configurations derived from that community. The setters are
 * protected, so only subclasses can change these values.
 */
using ElteLix.AssetManagement.Library.Snmp;

namespace ElteLix.AssetManagement.Configuration
{
    /// <summary>
    /// Immutable class for storing SNMP settings of an asset profile.
    /// </summary>
    public class SnmpConfiguration : ISnmpConfiguration
    {
        /// <summary>
        /// The doubled prefix marks the default value of the DefaultPort setting.
        /// MutableSnmpConfiguration reads these constants and the shared
        /// DefaultProtocolConfigurations.
        /// </summary>
        public const int DefaultDefaultPort = 161;
        public const string DefaultDefaultCommunity = "public";
        public const int DefaultRequestTimeout = 2000;
        public const int DefaultRequestRetries = 3;
        public const int DefaultPingRequestDelay = 20;

        /// <summary>
        /// Built once, from DefaultDefaultCommunity.
        /// </summary>
        public static readonly ISnmpProtocolConfigurations DefaultProtocolConfigurations = GetDefaultProtocolConfigurations(DefaultDefaultCommunity);

        public SnmpConfiguration()
        {
            DefaultPort = DefaultDefaultPort;
            DefaultCommunity = DefaultDefaultCommunity;
            RequestTimeout = DefaultRequestTimeout;
            RequestRetries = DefaultRequestRetries;
            PingRequestDelay = DefaultPingRequestDelay;
            // Each instance builds its own protocol configurations instead of reusing the static
            // DefaultProtocolConfigurations, though both are derived from the same community.
            ProtocolConfigurations = GetDefaultProtocolConfigurations(DefaultDefaultCommunity);
        }

        /// <summary>
        /// Gets the default SNMP protocol configurations.
        /// </summary>
        /// <returns>The default SNMP protocol configurations.</returns>
        private static ISnmpProtocolConfigurations GetDefaultProtocolConfigurations(string defaultCommunity)
        {
            // Lets the static field initializer and the constructor derive configurations from a
            // community in the same way.
            return SnmpProtocolConfigurations.GetConfigurationsFromCommunity(defaultCommunity);
        }

        public int DefaultPort { get; protected set; }

        public string DefaultCommunity { get; protected set; }

        public int RequestTimeout { get; protected set; }
        public int RequestRetries { get; protected set; }
        public int PingRequestDelay { get; protected set; }

        public ISnmpProtocolConfigurations ProtocolConfigurations { get; protected set; }
    }
}
