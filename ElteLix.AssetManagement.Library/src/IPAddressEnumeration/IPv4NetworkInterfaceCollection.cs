/*
 * Turns the IPv4 unicast addresses of one network interface into host ranges and enumerates every
 * address across them. The constructor reads the interface's IP properties once, keeps the entries
 * that are IPv4 and report a mask, and converts each one into an IPv4AddressRange. Because the
 * result is materialized with ToList, Ranges does not follow later changes to the interface.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.IPAddressEnumeration
{
    public class IPv4NetworkInterfaceCollection : IEnumerable<IPAddress>
    {
        public IPv4NetworkInterfaceCollection(NetworkInterface networkInterface)
        {
            NetworkInterface = networkInterface;
            Ranges = NetworkInterface.GetIPProperties().UnicastAddresses
                .Where(unicast=>unicast.IPv4Mask != null && unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(unicast =>
                {
                    // The address bytes come in network order, and reversing them before
                    // BitConverter yields the usual numeric value on a little-endian machine.
                    uint ip = BitConverter.ToUInt32(unicast.Address.GetAddressBytes().Reverse().ToArray(), 0);
                    uint mask = BitConverter.ToUInt32(unicast.IPv4Mask.GetAddressBytes().Reverse().ToArray(), 0);
                    // A host part of ~mask <= 1 means a /31 or /32, where the whole block is used;
                    // otherwise the network address is skipped.
                    uint startIp = (~mask <= 1) ? (ip & mask) : (uint)((ip & mask) + 1);
                    // XOR with the host bits flips them: start ends in ...01, so the result ends
                    // in ...10, one below broadcast; for example, a /24 gives .1 to .254.
                    uint endIp = (~mask <= 1) ? (ip | ~mask) : startIp ^ ~mask;

                    var ipStart = new IPAddress(BitConverter.GetBytes(startIp).Reverse().ToArray());
                    var ipEnd = new IPAddress(BitConverter.GetBytes(endIp).Reverse().ToArray());

                    return new IPv4AddressRange(ipStart, ipEnd);
                }).ToList();
        }

        public string Name
        {
            get { return NetworkInterface.Name; }
        }

        public NetworkInterface NetworkInterface
        {
            get;
            private set;
        }

        public IEnumerable<IPv4AddressRange> Ranges
        {
            get;
            private set;
        }

        public override string ToString()
        {
            return string.Join("; ", Ranges.Select(range => range.ToString()).ToArray());
        }

        /// <summary>
        /// Yields addresses lazily, range by range in Ranges order, so overlapping ranges produce
        /// repeated addresses.
        /// </summary>
        public IEnumerator<IPAddress> GetEnumerator()
        {
            foreach (var range in Ranges)
            {
                foreach (var ip in range)
                {
                    yield return ip;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
