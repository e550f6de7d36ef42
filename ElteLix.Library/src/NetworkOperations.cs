using System.Net.Sockets;
using System.Net;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;

namespace ElteLix.Library
{
    /// <summary>
    /// Network operations
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Constructor provided to indicate explicit intention to avoid instantiation.")]
    public sealed class NetworkOperations
    {
        private NetworkOperations()
        {
        }

        /// <summary>
        /// Returns the dotted value of an IP address.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static string DottedIPAddressFromString(string ipAddress)
        {
            var re = new Regex(@"(?<!\d)(25[0-5]|2[0-4]\d|[0-1]?\d?\d)(\.(25[0-5]|2[0-4]\d|[0-1]?\d?\d)){3}(?!\d)");
            var m = re.Match(ipAddress);

            if (!m.Success)
            {
                return null;
            }

            return m.Value;
        }

        /// <summary>
        /// Returns true if the string is a valid IP address.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static bool IsValidIPAddress(string ipAddress)
        {
            IPAddress address;
            return IPAddress.TryParse(ipAddress, out address);
        }
    }
}
