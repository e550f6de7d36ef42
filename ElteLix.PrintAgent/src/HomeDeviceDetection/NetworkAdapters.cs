/*
 * Lists the machine's network adapters as NetworkAdapter records for hashing and storage. Loopback
 * interfaces and those whose description contains "Virtual" are filtered out. Each remaining
 * interface is mapped to its first IPv4 address, gateway, DNS servers and derived names.
 * Interfaces with no IPv4 address or with an id that is not a GUID are dropped by the final null
 * filter.
 */
using System;
using ElteLix.PrintAgent.Logging;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;


namespace ElteLix.PrintAgent.HomeDeviceDetection
{
    public class NetworkAdapters : INetworkAdapters
    {
        public NetworkAdapters() { }

        public List<NetworkAdapter> GetNetworkAdapters()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.NetworkInterfaceType.ToString() != NetworkInterfaceType.Loopback.ToString())
                .Where(i => !i.Name.Contains("Loopback"))
                .Where(i => !i.Description.Contains("Virtual") && !i.Description.Contains("Wi-Fi Direct Virtual Adapter") && !i.Description.Contains("Microsoft Wi-Fi Direct Virtual Adapter"))
                .Select(i =>
                {
                    // Today - we only care about devices with an IP Address. Not private/loopback or any other goofy corner cases.

                    var ipaddr = i.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && a.Address != IPAddress.Loopback).Select(a => a.Address.ToString()).FirstOrDefault();
                    // No IPv4 unicast address: this null is removed by the Where after Select.
                    if (ipaddr == null)
                        return null;

                    // Interface ids are wrapped in braces; trimming them leaves bare GUID text for
                    // TryParse.
                    string guidstring = i.Id.TrimStart("{".ToCharArray()).TrimEnd("}".ToCharArray());
                    if (!Guid.TryParse(guidstring, out Guid guid))
                    {
                        Logger.LogVerbose("Skipping problematic NIC: [{0}] - unable to parse GUID '{1}'", i.Name, guidstring);
                        return null;
                    }

                    // Every character other than a letter, digit or underscore becomes '_'; for
                    // example, "Intel(R) Ethernet" becomes "Intel_R__Ethernet".
                    var serviceName = new string(i.Description
                        .ToCharArray()
                        .Select(c => !(char.IsLetterOrDigit(c) || c == '_') ? '_' : c)
                        .ToArray());

                    // RegistryKeyName wraps the GUID in its default lowercase hyphenated form
                    // inside braces. Gateway is null when none is configured. NodeType comes from
                    // machine-wide IP properties, so every adapter gets the same value. DNS joins
                    // the server addresses with "|".
                    return new NetworkAdapter{
                        ServiceName = serviceName,
                        RegistryKeyName = $"Tcpip_{{{guid}}}",
                        IPAddress = ipaddr,
                        Guid = guid,
                        Gateway = i.GetIPProperties().GatewayAddresses.Select(gw => gw.Address.ToString()).FirstOrDefault(),
                        NodeType = NetworkAdapter.ParseNodeType(IPGlobalProperties.GetIPGlobalProperties().NodeType.ToString().Replace("Peer2Peer", "PeerToPeer")),
                        DNS = string.Join("|",i.GetIPProperties().DnsAddresses.Select(x => x.ToString()).ToArray()),
                        Type = i.NetworkInterfaceType.ToString()
                    };
                })
                .Where(n => n != null)
                .ToList();
        }
    }
}
