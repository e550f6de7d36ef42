// The halves of the data contracts NetworkAdapter, NetworkConfiguration and LogicalPrinterJob that
// HomeDeviceDetection.cs and NetworkAdapters.cs use beside those in DataContractClasses.cs, NetworkStateMask, and the
// registry and host-address helpers the heuristics read.
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using Microsoft.Win32;

namespace ElteLix.PrintAgent.HomeDeviceDetection
{
    public partial class NetworkAdapter
    {
        [DataMember(EmitDefaultValue = false)]
        public string RegistryKeyName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string IPAddress { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Guid Guid { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Gateway { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string NodeType { get; set; }

        /// <summary>DNS servers joined with '|'.</summary>
        [DataMember(EmitDefaultValue = false)]
        public string DNS { get; set; }

        /// <summary>The NetworkInterfaceType name, e.g. Ethernet, Wireless80211, Ppp.</summary>
        [DataMember(EmitDefaultValue = false)]
        public string Type { get; set; }

        /// <summary>
        /// The NetBIOS node type named in the text (Broadcast, PeerToPeer, Mixed, Hybrid), else Unknown.
        /// </summary>
        public static string ParseNodeType(string value)
        {
            foreach (var nodeType in new[] { "Broadcast", "PeerToPeer", "Mixed", "Hybrid" })
            {
                if (value.IndexOf(nodeType, StringComparison.OrdinalIgnoreCase) >= 0)
                    return nodeType;
            }
            return "Unknown";
        }
    }

    public partial class NetworkConfiguration
    {
        [DataMember(EmitDefaultValue = false)]
        public Guid DeviceId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public uint ConfigurationHash { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DnsDomain { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DomainName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public NetworkStateMask BecameNetworkState { get; set; }
    }

    public partial class LogicalPrinterJob
    {
        [DataMember(EmitDefaultValue = false)]
        public DateTime JobTimestamp { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int NetworkIndex { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool BecameEligibleAfterHours { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool BecameEligibleDuringOfficeHours { get; set; }
    }

    /// <summary>
    /// What a network was found to be; the bits are those of Heuristics (ProcessNetworkRules maps one onto the other by value).
    /// </summary>
    [Flags]
    [DataContract(Namespace = "http://www.printvendor.example/Beacon/PrintAgent")]
    public enum NetworkStateMask
    {
        [EnumMember] None = (int)Heuristics.None,
        [EnumMember] NetworkAsAtInstallation = (int)Heuristics.NetworkAsAtInstallation,
        [EnumMember] DifferentNetworkAsAtInstallation = (int)Heuristics.DifferentNetworkAsAtInstallation,
        [EnumMember] VpnAdapterInUse = (int)Heuristics.VpnAdapterInUse,
        [EnumMember] AdServerAsAtInstallation = (int)Heuristics.AdServerAsAtInstallation,
        [EnumMember] AdServerVisible = (int)Heuristics.AdServerVisible,
        [EnumMember] AdServerMissing = (int)Heuristics.AdServerMissing,
        [EnumMember] DnsDomainsAsAtInstallation = (int)Heuristics.DnsDomainsAsAtInstallation,
        [EnumMember] DnsDomainMissing = (int)Heuristics.DnsDomainMissing,
    }

    /// <summary>
    /// The agent's registry values (HKLM\SOFTWARE\Evritro\Server).
    /// </summary>
    internal sealed class RegistryHive
    {
        public static readonly RegistryHive EvritroServer = new RegistryHive(@"SOFTWARE\Evritro\Server");

        private readonly string keyName;

        private RegistryHive(string keyName)
        {
            this.keyName = keyName;
        }

        /// <summary>The DWORD value as T; defaultValue when the key or value is missing.</summary>
        public T GetDwordAs<T>(string name, T defaultValue)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                object value = key?.GetValue(name);
                if (!(value is int))
                    return defaultValue;
                Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)Convert.ChangeType(value, type);
            }
        }
    }

    /// <summary>
    /// The address this machine is seen under by the agent's server: the local address a connection to
    /// the server's host leaves from (no packet is sent).
    /// </summary>
    internal sealed class HttpRuntime
    {
        public static readonly HttpRuntime Instance = new HttpRuntime();

        public string UserHostAddress()
        {
            try
            {
                var server = new Uri(LocalConfig.Current.ServerUrl);
                var address = server.HostNameType == UriHostNameType.Dns ? Dns.GetHostAddresses(server.Host)[0] : IPAddress.Parse(server.Host);
                using (var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Connect(address, server.Port);
                    return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
