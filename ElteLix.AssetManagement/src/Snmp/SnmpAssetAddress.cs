/*
 * Describes an SNMP target as an IP address, a hostname, a port and protocol configurations, and
 * turns it into an IPEndPoint on demand. Parse builds instances from strings such as
 * "host;Port=1161;Community=private" or "host:1161;Community=private". The constructors fill the
 * same members and all chain to the parameterless one for defaults. EndPoint resolves the hostname
 * through NetworkHelper when needed and stores the result in IPAddress, so later calls reuse it.
 * Community reads from the configuration that succeeded, else the default configuration, and AddTo
 * records the settings that worked into an asset's data.
 */
using Lextm.SharpSnmpLib;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Library.Networking;
using ElteLix.AssetManagement.Library.Snmp;
using System;
using System.Net;
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Snmp
{    
    /// <summary>
    /// Only IPAddress, Hostname, Port and Community are data members; the tryHostnameThenIP flag
    /// and the protocol configuration objects are not serialized as such.
    /// </summary>
    [DataContract]
    public class SnmpAssetAddress : ISnmpAssetAddress
    {
        /// <summary>
        /// Set only through constructors that take both an IP address and a hostname. While it is
        /// true, the next EndPoint access first tries to resolve the hostname and keeps the given
        /// IP address as a fallback.
        /// </summary>
        private bool tryHostnameThenIP = false;

        #region Static Creation Methods

        /// <summary>
        /// Parses the specified asset to determine the SNMP settings to use.
        /// </summary>
        /// <param name="asset">The asset to parse the URI from.</param>
        /// <returns>Parsed URI.</returns>
        private static ISnmpAssetAddress Parse(string asset)
        {
            if (asset == null)
            {
                return null;
            }

            // Splits into at most three parts, so a community containing ';' stays whole in
            // parts[2].
            var parts = asset.Split(";".ToCharArray(), 3);

            string address = parts[0];
            // "host;Port=1161;Community=private" gives port 1161 and community "private". A part
            // with another name, or with a value that does not convert, falls back to the
            // configured default.
            int port = parts.Length > 1 ? ExtractNamedValue<int>("Port", parts[1], AssetManagementConfiguration.DefaultSnmpPort) : AssetManagementConfiguration.DefaultSnmpPort;
            string community = parts.Length > 2 ? ExtractNamedValue<string>("Community", parts[2], AssetManagementConfiguration.DefaultSnmpCommunity) : AssetManagementConfiguration.DefaultSnmpCommunity;

            Uri result;
            // Dns names go to the hostname constructor, which still moves a parseable IP string
            // into IPAddress. IPv4 and IPv6 literals go straight to the IP constructor and need no
            // lookup.
            switch (Uri.CheckHostName(address))
            {
                case UriHostNameType.Dns:
                    return new SnmpAssetAddress(address, port, community);
                case UriHostNameType.IPv4:
                case UriHostNameType.IPv6:
                    return new SnmpAssetAddress(IPAddress.Parse(address), port, community);
            }

            // Reached for addresses such as "host:1161" that CheckHostName rejects. Applies only
            // with at most two parts and only when the URI has an explicit port, since Uri.Port is
            // -1 for an unknown scheme without one.
            if (parts.Length < 3 && Uri.TryCreate("snmp://" + parts[0], UriKind.Absolute, out result) && result.Port > 0)
            {

                // The port came from the URI, so parts[1] is read as the community:
                // "host:1161;Community=private" gives host "host", port 1161 and community
                // "private".
                string uriCommunity = parts.Length > 1 ? ExtractNamedValue<string>("Community", parts[1], AssetManagementConfiguration.DefaultSnmpCommunity) : AssetManagementConfiguration.DefaultSnmpCommunity;
                if (result.HostNameType == UriHostNameType.Dns)
                {
                    return new SnmpAssetAddress(result.DnsSafeHost, result.Port, uriCommunity);
                }

                if (IPAddress.TryParse(result.DnsSafeHost, out var ipAddress))
                {
                    return new SnmpAssetAddress(ipAddress, result.Port, uriCommunity);
                }
            }
            // Anything else, such as a host:port form without a port number, ends here.
            throw new InvalidOperationException("Failed to parse SnmpAssetAddress from '" + asset + "'");
        }

        private static T ExtractNamedValue<T>(string name, string nameValuePair, T defaultValue)
        {
            // Splits at the first '=' only, so the value may itself contain '=' characters.
            var pair = nameValuePair.Split("=".ToCharArray(), 2);
            // The name is trimmed and compared ignoring case, so " port = 1161" matches "Port" and
            // yields 1161.
            if ((pair.Length == 2) && String.Equals(pair[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Any conversion failure, such as "Port=abc", is swallowed and the default is
                    // returned.
                    return (T)Convert.ChangeType(pair[1].Trim(), typeof(T));
                }
                catch
                {
                }
            }

            return defaultValue;
        }


        /// <summary>
        /// Determines whether the specified IP address is the none IP address.
        /// </summary>
        /// <param name="ipAddress">The IP address.</param>
        /// <returns>
        ///   <c>true</c> if [is nne IP address] [the specified IP address]; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsNoneIPAddress(IPAddress ipAddress)
        {
            return ((ipAddress == null) || (ipAddress.Equals(IPAddress.None)));
        }

        /// <summary>
        /// Creates an <see cref="ISnmpAssetAddress" /> from the string address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>The created <see cref="ISnmpAssetAddress" />.</returns>
        public static ISnmpAssetAddress CreateAssetAddressFromString(string address)
        {
            return Parse(address);
        }

        #endregion
        #region Constructor

        /// <summary>
        /// Every other constructor chains here, so port and community start at the configured
        /// defaults and IPAddress at None; Hostname stays null until set.
        /// </summary>
        public SnmpAssetAddress()
        {
            Port = AssetManagementConfiguration.DefaultSnmpPort;
            DefaultSnmpProtocolConfiguration = new SnmpProtocolConfiguration(AssetManagementConfiguration.DefaultSnmpCommunity);
            IPAddress = IPAddress.None;
        }

        public SnmpAssetAddress(IPAddress ipAddress)
            : this(ipAddress, AssetManagementConfiguration.DefaultSnmpPort, AssetManagementConfiguration.DefaultSnmpCommunity)
        {
        }

        /// <summary>
        /// Hostname becomes empty and the flag false, so EndPoint uses the given address as is
        /// unless it is None or null.
        /// </summary>
        public SnmpAssetAddress(IPAddress ipAddress, int port, string community)
            : this(ipAddress, string.Empty, port, community, false)
        {
        }

        public SnmpAssetAddress(string hostname)
            : this(hostname, AssetManagementConfiguration.DefaultSnmpPort, AssetManagementConfiguration.DefaultSnmpCommunity)
        {
        }

        /// <summary>
        /// A hostname that parses as an IP address is moved into IPAddress and Hostname is cleared,
        /// so no lookup follows.
        /// </summary>
        public SnmpAssetAddress(string hostname, int port, string community)
            : this(IPAddress.None, hostname, port, community, false)
        {
            if (IPAddress.TryParse(hostname, out var ipAddress))
            {
                IPAddress = ipAddress;
                Hostname = string.Empty;
            }
        }

        public SnmpAssetAddress(string hostname, int port, ISnmpProtocolConfiguration defaultProtocolConfiguration)
            : this(IPAddress.None, hostname, port, defaultProtocolConfiguration, false)
        {
            if (IPAddress.TryParse(hostname, out var ipAddress))
            {
                IPAddress = ipAddress;
                Hostname = string.Empty;
            }
        }

        /// <summary>
        /// IPAddress.Parse throws on a string that is not an IP address. This path sets the flag
        /// through the four-argument constructor.
        /// </summary>
        public SnmpAssetAddress(string ipAddress, string hostname)
            : this(IPAddress.Parse(ipAddress), hostname)
        {
        }

        public SnmpAssetAddress(IPAddress ipAddress, string hostname)
            : this(ipAddress, hostname, AssetManagementConfiguration.DefaultSnmpPort, AssetManagementConfiguration.DefaultSnmpCommunity)
        {
        }

        public SnmpAssetAddress(string ipAddress, string hostname, int port, string community)
            : this(IPAddress.Parse(ipAddress), hostname, port, community, true)
        {
        }
        /// <summary>
        /// Passing both values sets tryHostnameThenIP, so the hostname's address wins when it
        /// resolves and the given IP address is the fallback.
        /// </summary>
        public SnmpAssetAddress(IPAddress ipAddress, string hostname, int port, string community)
            : this(ipAddress, hostname, port, community, true)
        {
        }

        /// <summary>
        /// IPAddress stays None and Hostname null, so EndPoint hands a null hostname to
        /// ResolveHostnameToIPAddress.
        /// </summary>
        public SnmpAssetAddress(ISnmpProtocolConfiguration defaultConfiguration)
            : this()
        {
            DefaultSnmpProtocolConfiguration = defaultConfiguration;
        }

        public SnmpAssetAddress(IPAddress ip, int port, ISnmpProtocolConfiguration defaultConfiguration)
            : this()
        {
            IPAddress = ip;
            DefaultSnmpProtocolConfiguration = defaultConfiguration;
            Port = port;
        }

        protected SnmpAssetAddress(IPAddress ipAddress, string hostname, int port, string community, bool tryHostnameThenIP)
            : this()
        {
            this.tryHostnameThenIP = tryHostnameThenIP;
            IPAddress = ipAddress;
            Hostname = hostname;
            Port = port;
            DefaultSnmpProtocolConfiguration = new SnmpProtocolConfiguration(community);
        }

        protected SnmpAssetAddress(IPAddress ipAddress, string hostname, int port, ISnmpProtocolConfiguration defaultConfiguration, bool tryHostnameThenIP)
            : this()
        {
            this.tryHostnameThenIP = tryHostnameThenIP;
            IPAddress = ipAddress;
            Hostname = hostname;
            Port = port;
            DefaultSnmpProtocolConfiguration = defaultConfiguration;
        }

        #endregion
        #region Properties

        #region ISnmpAssetAddress Members

        [DataMember]
        public IPAddress IPAddress { get; protected set; }

        [DataMember]
        public string Hostname { get; protected set; }

        [DataMember]
        public int Port { get; protected set; }

        /// <summary>
        /// Adds the current data to the specified asset data.
        /// </summary>
        /// <param name="assetData">The asset data.</param>
        public void AddTo(IMutableAssetData assetData)
        {
            // Each key is written only if absent, so values already in assetData win. Without a
            // successful configuration only the port is added, because the default configuration
            // is never recorded.
            var successfulConfiguration = SuccessfulSnmpProtocolConfiguration;
            var successfulConfigurationV1 = successfulConfiguration == null ? null : successfulConfiguration.V1SnmpProtocolConfiguration;

            if (!assetData.HasValueFor("Asset.SnmpSettings.ProtocolConfigurationName") && successfulConfiguration != null)
            {
                assetData["Asset.SnmpSettings.ProtocolConfigurationName"] = successfulConfiguration.Name;
            }

            if (!assetData.HasValueFor("Asset.SnmpSettings.Community") && successfulConfigurationV1 != null)
            {
                assetData["Asset.SnmpSettings.Community"] = successfulConfigurationV1.Community;
            }

            if (!assetData.HasValueFor("Asset.SnmpSettings.Port"))
            {
                assetData["Asset.SnmpSettings.Port"] = Port;
            }
        }

        #endregion

        #region ISnmpAssetAddress Members

        public ISnmpProtocolConfiguration DefaultSnmpProtocolConfiguration { get; set; }

        public IPEndPoint EndPoint
        {
            get
            {
                // When the hostname resolves, its address replaces the given one. When it does
                // not, the given address is kept. If there is no usable address at all,
                // ThrowFailedToResolveHostnameToIPAddressException is called.
                if (tryHostnameThenIP)
                {
                    if (!string.IsNullOrEmpty(Hostname))
                    {
                        if (NetworkHelper.TryResolveHostnameToIPAddress(Hostname, out var lookup))

                        {
                            IPAddress = lookup;
                        }
                        else if (IsNoneIPAddress(IPAddress))
                        {
                            NetworkHelper.ThrowFailedToResolveHostnameToIPAddressException(Hostname);
                        }
                    }

                    // Cleared so hostname preference applies only once; if the call above throws,
                    // this line is not reached and the next access tries again.
                    tryHostnameThenIP = false;
                }
                else if (IsNoneIPAddress(IPAddress))
                {
                    // Stored back into IPAddress, so lookups repeat only until an address has been
                    // obtained.
                    IPAddress = NetworkHelper.ResolveHostnameToIPAddress(Hostname);
                }

                return new IPEndPoint(IPAddress, Port);
            }
        }

        /// <summary>
        /// Gets the successful snmp protocol configuration.
        /// </summary>
        /// <value>The successful snmp protocol configuration.</value>
        public ISnmpProtocolConfiguration SuccessfulSnmpProtocolConfiguration { get; set; }

        #endregion

        #region ISnmpAssetAddress Members

        [DataMember]
        public string Community
        {
            get
            {
                // A successful configuration takes precedence over the default one. Without
                // either, or without a V1 part, the community is the empty string.
                var configuration = SuccessfulSnmpProtocolConfiguration != null ? SuccessfulSnmpProtocolConfiguration : DefaultSnmpProtocolConfiguration;

                var versionConfiguration = configuration == null ? null : configuration.V1SnmpProtocolConfiguration;
                return versionConfiguration == null ? string.Empty : versionConfiguration.Community;
            }

            set
            {
                // Clearing the successful configuration makes the getter return the new value at
                // once instead of a community found earlier.
                SuccessfulSnmpProtocolConfiguration = null;
                DefaultSnmpProtocolConfiguration = new SnmpProtocolConfiguration(value);
            }
        }

        /// <summary>
        /// Any exception from EndPoint, including a failed hostname lookup, becomes false with
        /// endPoint left null.
        /// </summary>
        public bool TryGetEndPoint(out IPEndPoint endPoint)
        {
            endPoint = null;
            try
            {
                endPoint = EndPoint;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public override string ToString()
        {
            // A null configuration prints "<<None>>", and a null or empty hostname prints
            // "<<Unknown>>".
            return string.Format(
                "SNMP = EndPoint: {0}:{1}, Hostname: {2}, {3}",
                IPAddress, Port, (Hostname ?? string.Empty).IfNullOrEmptyThen("<<Unknown>>"),
                Environment.NewLine +
                  "Successful Configuration: '" + (((ICommonConfigurationProperties)SuccessfulSnmpProtocolConfiguration)?.ToString() ?? "<<None>>") + "'" +
                  Environment.NewLine +
                  "Default Configuration: '" + (((ICommonConfigurationProperties)DefaultSnmpProtocolConfiguration)?.ToString() ?? "<<None>>") + "'"
            );
        }

        #endregion
        #endregion

    }
}
