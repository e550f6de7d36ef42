using System;
using System.Net;
using System.Net.Sockets;

namespace ElteLix.AssetManagement.Library.IPAddressEnumeration
{
    /// <summary>
    /// Converts IPv4 addresses to and from their host-order 32-bit value, so ranges can be
    /// compared and enumerated as numbers.
    /// </summary>
    public static class IPv4Utils
    {
        public static UInt32 IPAddressToUInt32(IPAddress ipAddress)
        {
            if (ipAddress == null)
                throw new ArgumentNullException("ipAddress");
            if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("Not an IPv4 address: " + ipAddress);

            byte[] bytes = ipAddress.GetAddressBytes();
            return ((UInt32)bytes[0] << 24) | ((UInt32)bytes[1] << 16) | ((UInt32)bytes[2] << 8) | bytes[3];
        }

        public static IPAddress UInt32ToIPAddress(UInt32 address)
        {
            return new IPAddress(new[] { (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address });
        }

        /// <summary>
        /// Parses a dotted IPv4 or an IPv6 address, ignoring surrounding whitespace; throws
        /// FormatException on anything else.
        /// </summary>
        public static IPAddress ParseIpAddress(string ipAddress)
        {
            if (ipAddress == null)
                throw new ArgumentNullException("ipAddress");
            return IPAddress.Parse(ipAddress.Trim());
        }

        public static string ToIPAddressString(UInt32 address)
        {
            return UInt32ToIPAddress(address).ToString();
        }
    }
}
