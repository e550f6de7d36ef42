using ElteLix.AssetManagement.Library.Snmp;

namespace ElteLix.AssetManagement.Configuration
{
    /// <summary>
    /// A mutable implementation of <seealso cref="ElteLix.AssetManagement.Configuration.ISnmpConfiguration"/>
    /// </summary>
    public class MutableSnmpConfiguration : ISnmpConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MutableSnmpConfiguration"/> class that is initialized with default configuration settings..
        /// </summary>
        public MutableSnmpConfiguration()
        {
            DefaultPort = SnmpConfiguration.DefaultDefaultPort;
            DefaultCommunity = SnmpConfiguration.DefaultDefaultCommunity;
            RequestTimeout = SnmpConfiguration.DefaultRequestTimeout;
            RequestRetries = SnmpConfiguration.DefaultRequestRetries;
            PingRequestDelay = SnmpConfiguration.DefaultPingRequestDelay;
            // Shares the static DefaultProtocolConfigurations instance, whereas SnmpConfiguration
            // builds a fresh one per instance.
            ProtocolConfigurations = SnmpConfiguration.DefaultProtocolConfigurations;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MutableSnmpConfiguration"/> class initialized with an existing snmp configuration.
        /// </summary>
        /// <param name="snmpConfiguration">The SNMP configuration.</param>
        public MutableSnmpConfiguration(ISnmpConfiguration snmpConfiguration)
            : this()
        {
            if (snmpConfiguration != null)
            {
                DefaultPort = snmpConfiguration.DefaultPort;
                DefaultCommunity = snmpConfiguration.DefaultCommunity;
                RequestTimeout = snmpConfiguration.RequestTimeout;
                RequestRetries = snmpConfiguration.RequestRetries;
                PingRequestDelay = snmpConfiguration.PingRequestDelay;
                // Protocol configurations are taken by reference, so this copy and its source
                // share the same object.
                ProtocolConfigurations = snmpConfiguration.ProtocolConfigurations;
            }
        }

        public int DefaultPort { get; set; }

        public string DefaultCommunity { get; set; }

        public int RequestTimeout { get; set; }

        public int RequestRetries { get; set; }

        public int PingRequestDelay { get; set; }

        public ISnmpProtocolConfigurations ProtocolConfigurations { get; set; }
    }
}
