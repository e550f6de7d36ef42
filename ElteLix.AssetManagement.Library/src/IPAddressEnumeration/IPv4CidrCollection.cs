/*
 * Models an IPv4 CIDR block built either from 'address/prefix' text or from an address and a
 * prefix, and exposes its mask, network, broadcast and usable host span. Every constructor stores
 * the raw address before assigning SubnetPrefix, because that setter derives the netmask, network
 * and broadcast from the stored address, so the order matters. Enumeration, Count, IPHostRange and
 * ToIPv4AddressRange use the host span, which leaves out network and broadcast except for /31 and
 * /32. IsInRange, IPRange and ToString work on the full block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace ElteLix.AssetManagement.Library.IPAddressEnumeration
{
    public class IPv4CidrCollection : IEnumerable<IPAddress>
    {
        private UInt32 _ipAddress;
        private UInt16 _subnetPrefix;
        private UInt32 _networkAddress;
        private UInt32 _broadcastAddress;
        private UInt32 _netmask;

        public IPv4CidrCollection(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            string[] valueItems = value.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            if (valueItems.Length != 2)
                throw new ArgumentException("The specifed argument is not a CIDR notation (i.e. '192.168.1.0/24'");

            IPAddress ip = IPv4Utils.ParseIpAddress(valueItems[0]);
            if (ip == IPAddress.None || ip.AddressFamily == AddressFamily.InterNetworkV6)
                throw new ArgumentException("The specifed argument does not start with an IPv4 address");

            UInt16 subnetPrefix;
            // NumberStyles.None rejects signs and whitespace such as '+24' or ' 24'; values above
            // 32 pass here and are rejected later by the SubnetPrefix setter.
            if (!UInt16.TryParse(valueItems[1], NumberStyles.None, CultureInfo.InvariantCulture, out subnetPrefix))
                throw new ArgumentException("Subnet prefix for CIDR is incorrect");

            _ipAddress = IPv4Utils.IPAddressToUInt32(ip);
            SubnetPrefix = subnetPrefix;
        }

        public IPv4CidrCollection(UInt32 ipAddress, UInt16 subnetPrefix)
        {
            _ipAddress = ipAddress;
            SubnetPrefix = subnetPrefix;
        }

        public IPv4CidrCollection(IPAddress ipAddress, UInt16 subnetPrefix)
        {
            _ipAddress = IPv4Utils.IPAddressToUInt32(ipAddress);
            SubnetPrefix = subnetPrefix;
        }

        public IEnumerator<IPAddress> GetEnumerator()
        {
            return new IPv4AddressEnumerator(StartHostIPAddress, EndHostIPAddress);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return new IPv4AddressEnumerator(StartHostIPAddress, EndHostIPAddress);
        }

        public override string ToString()
        {
            return NetworkAddress + "/" + SubnetPrefix;
        }

        public bool IsInRange(UInt32 ipAddress)
        {
            return (ipAddress & _netmask) == _networkAddress;
        }

        public bool IsInRange(IPAddress ipAddress)
        {
            return IsInRange(IPv4Utils.IPAddressToUInt32(ipAddress));
        }

        public IPv4AddressRange ToIPv4AddressRange()
        {
            return new IPv4AddressRange(StartHostIPAddress, EndHostIPAddress);
        }

        public UInt32 Count
        {
            get
            {
                return EndHostIPAddress - StartHostIPAddress + 1;
            }
        }

        public string IPHostRange
        {
            get
            {
                return IPv4Utils.ToIPAddressString(StartHostIPAddress) + "-" + IPv4Utils.ToIPAddressString(EndHostIPAddress);
            }
        }

        /// <summary>
        /// Unlike IPHostRange, this spans from the network address to the broadcast address.
        /// </summary>
        public string IPRange
        {
            get
            {
                return IPv4Utils.ToIPAddressString(_networkAddress) + "-" + IPv4Utils.ToIPAddressString(_broadcastAddress);
            }
        }

        public IPAddress IpAddress
        {
            get { return IPv4Utils.UInt32ToIPAddress(_ipAddress); }
        }

        public UInt16 SubnetPrefix
        {
            get
            {
                return _subnetPrefix;
            }
            private set
            {
                if (value < 0 || value > 32)
                    throw new ArgumentException("Subnet prefix for CIDR is incorrect (range 0 - 32)");

                _subnetPrefix = value;

                _netmask = 0;
                // Sets the top prefix bits one at a time, so /24 gives 0xFFFFFF00 and /0 leaves
                // the mask at 0.
                for (int bit = 1; bit <= SubnetPrefix; bit++)
                    _netmask |= UInt32.MinValue | (UInt32)((UInt32)1 << (32 - bit));

                _networkAddress = _ipAddress & _netmask;
                _broadcastAddress = _networkAddress | ~_netmask;
            }
        }

        public IPAddress NetworkAddress
        {
            get { return IPv4Utils.UInt32ToIPAddress(_networkAddress); }
        }

        public IPAddress BroadcastAddress
        {
            get { return IPv4Utils.UInt32ToIPAddress(_broadcastAddress); }
        }

        public IPAddress NetMask
        {
            get { return IPv4Utils.UInt32ToIPAddress(_netmask); }
        }

        private uint StartHostIPAddress 
        {
            // A /31 or /32 has no spare network or broadcast address, so the whole block counts as
            // hosts; /24 yields .1 to .254 with a Count of 254, and /32 yields one address.
            get { return (SubnetPrefix >= 31) ? _networkAddress : _networkAddress + 1; }
        }

        private uint EndHostIPAddress 
        {
            get { return (SubnetPrefix >= 31) ? _broadcastAddress : _broadcastAddress - 1; }
        }
    }
}
