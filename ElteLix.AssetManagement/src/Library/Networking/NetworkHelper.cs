/*
 * Provides name resolution and local-network helpers. Forward lookups use
 * Dns.GetHostAddressesAsync with a wait limit; when several addresses come back, one is picked by
 * ordering score and a quick TCP probe. Reverse lookups go through the private HostnameResolver,
 * which waits on a monitor for the asynchronous DNS callback and can confirm the name with a
 * forward lookup. The throwing methods raise InvalidOperationException through the two Throw
 * helpers, while the Try variants catch, log and return false. GetIPRangesFromLocalAdaptors turns
 * active local adapters into IPv4 ranges.
 */
using ElteLix.AssetManagement.Library.IPAddressEnumeration;
using ElteLix.AssetManagement.Library.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace ElteLix.AssetManagement.Library.Networking
{
    public static class NetworkHelper
    {
        /// <summary>
        /// Default wait for a forward lookup; reverse lookups use the shorter default below.
        /// </summary>
        private static readonly TimeSpan DefaultHostnameToIPAddressTimeout = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan DefaultIPAddressToHostnameTimeout = TimeSpan.FromSeconds(5);

        public static IEnumerable<IPv4AddressRange> GetIPRangesFromLocalAdaptors()
        {
            // Adapters whose description starts with one of these prefixes, ignoring case, are
            // skipped; a null description is treated as empty.
            string[] AdapterNameBlackList = new string[] {
                                                        "VMware Virtual",
                                                        "VirtualBox Host-Only"
                                                    };
            // The adapter list is read now, but the filters and range building are deferred and
            // run again each time the result is enumerated.
            var adapterRanges = NetworkInterface.GetAllNetworkInterfaces()
                                                .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up)
                                                .Where(networkInterface => networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                                                .Where(networkInterface => AdapterNameBlackList.All(t => !(networkInterface.Description ?? string.Empty).StartsWith(t, StringComparison.OrdinalIgnoreCase)))
                                                .SelectMany(networkInterface => { return new IPv4NetworkInterfaceCollection(networkInterface).Ranges; });
            return adapterRanges;
        }

        public static IPAddress ResolveHostnameToIPAddress(string hostname)
        {
            return ResolveHostnameToIPAddress(hostname, DefaultHostnameToIPAddressTimeout);
        }

        /// <summary>
        /// No addresses gives null, and a single address is returned directly. With several,
        /// addresses are tried in score order, and the first that accepts a TCP connection on port
        /// 631 or 9100 within 2 seconds wins; if none does, the lowest-scoring address is returned.
        /// Probes run one after another, so three unreachable addresses can add up to 12 seconds.
        /// </summary>
        public static IPAddress ResolveHostnameToIPAddress(string hostname, TimeSpan timeout)
        {
            var addresses = ResolveHostnameToIPAddresses(hostname, timeout);
            if (addresses == null || addresses.Length == 0)
            {
                return null;
            }

            if (addresses.Length == 1)
            {
                return addresses.First();
            }

            var connectivityCheckPorts = new int[] { 631, 9100 };
            var portsTimeout = TimeSpan.FromSeconds(2);

            foreach (var ip in addresses.OrderBy(GetOrderingScore))
            {
                if (connectivityCheckPorts.Any((port) => CheckConnectivity(ip, port, portsTimeout)))
                {
                    return ip;
                }
            }

            return addresses.OrderBy(GetOrderingScore).FirstOrDefault();
        }

        public static IPAddress[] ResolveHostnameToIPAddresses(string hostname, TimeSpan timeout)
        {
            try
            {
                var task = Dns.GetHostAddressesAsync(hostname);
                // A timeout is reported as "timed out" through the helper, which throws.
                if (task.Wait(timeout))
                {
                    return task.Result;
                }
                else
                {
                    ThrowFailedToResolveHostnameToIPAddressException(hostname, "timed out");
                }
            }
            catch (Exception e) when (!(e is InvalidOperationException))
            {
                // The filter lets the helper's InvalidOperationException pass unchanged. Other
                // failures, including the AggregateException that Wait wraps DNS errors in, are
                // rethrown through the helper with the inner message when there is one.
                var errorMessage = (e as AggregateException)?.InnerException?.Message ?? e.Message;
                ThrowFailedToResolveHostnameToIPAddressException(hostname, errorMessage);
            }

            // Reached only if the helper returned, which it never does because it always throws.
            return null;
        }

        public static string ResolveIPAddressToHostname(IPAddress ipAddress, bool performHostnameToIPAddressVerification)
        {
            return ResolveIPAddressToHostname(ipAddress, performHostnameToIPAddressVerification, DefaultIPAddressToHostnameTimeout);
        }

        public static string ResolveIPAddressToHostname(IPAddress ipAddress, bool performHostnameToIPAddressVerification, TimeSpan timeout)
        {
            // this call will either return a valid hostname or throw an exception
            return HostnameResolver.ResolveIPAddressToHostname(ipAddress, performHostnameToIPAddressVerification, timeout);
        }

        public static bool TryResolveHostnameToIPAddress(string hostname, out IPAddress ipAddress)
        {
            return TryResolveHostnameToIPAddress(hostname, DefaultHostnameToIPAddressTimeout, out ipAddress);
        }

        /// <summary>
        /// Returns false both when resolution throws, after logging the error, and when it yields
        /// null for an empty result.
        /// </summary>
        public static bool TryResolveHostnameToIPAddress(string hostname, TimeSpan timeout, out IPAddress ipAddress)
        {
            bool returnValue = false;

            ipAddress = null;
            try
            {
                ipAddress = ResolveHostnameToIPAddress(hostname, timeout);
                returnValue = (ipAddress != null);
            }
            catch (Exception e)
            {
                Logger.LogError("[NetworkHelper] (TryResolveHostnameToIPAddress) {0}", e.Message);
            }

            return returnValue;
        }

        /// <summary>
        /// True means no exception occurred; the array may still be empty.
        /// </summary>
        public static bool TryResolveHostnameToIPAddresses(string hostname, TimeSpan timeout, out IPAddress[] addresses)
        {
            try
            {
                addresses = ResolveHostnameToIPAddresses(hostname, timeout);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("[NetworkHelper] (TryResolveHostnameToIPAddresses) {0}", e.Message);
                addresses = null;
                return false;
            }
        }

        public static bool TryResolveIPAddressToHostname(IPAddress ipAddress, bool performHostnameToIPAddressVerification, out string hostname)
        {
            return TryResolveIPAddressToHostname(ipAddress, performHostnameToIPAddressVerification, DefaultIPAddressToHostnameTimeout, out hostname);
        }

        /// <summary>
        /// The resolver returns a non-empty name or throws, so true always comes with a hostname.
        /// </summary>
        public static bool TryResolveIPAddressToHostname(IPAddress ipAddress, bool performHostnameToIPAddressVerification, TimeSpan timeout, out string hostname)
        {
            bool returnValue = false;

            hostname = null;
            try
            {
                hostname = ResolveIPAddressToHostname(ipAddress, performHostnameToIPAddressVerification, timeout);
                returnValue = true;
            }
            catch (Exception e)
            {
                Logger.LogError("[NetworkHelper] (TryResolveIPAddressToHostname) {0}", e.Message);
            }

            return returnValue;
        }

        #region Helper Classes

        /// <summary>
        /// Shared state for one reverse lookup: the DNS callback stores the name or the exception
        /// here and pulses the waiting caller.
        /// </summary>
        private class HostnameResolver
        {
            private string hostname;
            private Exception exception;

            private HostnameResolver()
            {
            }

            public static string ResolveIPAddressToHostname(IPAddress ipAddress, bool performHostnameToIPAddressVerification, TimeSpan timeout)
            {
                if (ipAddress == null)
                {
                    throw new ArgumentNullException("ipAddress");
                }

                string hostname;
                var instance = new HostnameResolver();

                // Pass the instance as the userstate object for async callback
                lock (instance)
                {
                    // The lock is held while the request starts, so a callback on another thread
                    // cannot pulse until Monitor.Wait releases the lock.
                    Dns.BeginGetHostEntry(ipAddress, GetHostEntryCallback, instance);

                    // A stored hostname counts even when the wait times out, for instance when the
                    // result arrived before the wait began, so only a timeout with no hostname is
                    // an error.
                    if (!Monitor.Wait(instance, timeout) && string.IsNullOrEmpty(instance.hostname))
                    {
                        ThrowFailedToResolveIPAddressToHostnameException(ipAddress, Resources.Strings.ErrorTimeout);
                    }

                    // A DNS failure captured by the callback is rethrown with its message.
                    if (instance.exception != null)
                    {
                        ThrowFailedToResolveIPAddressToHostnameException(ipAddress, instance.exception.Message);
                    }

                    hostname = instance.hostname;
                }

                if (!string.IsNullOrEmpty(hostname))
                {
                    // A reply equal to the address text carries no name and is discarded.
                    if (hostname == ipAddress.ToString())
                    {
                        // This catches and rejects anything that looks like an IP address as hostname
                        hostname = null;
                    }
                    else if (performHostnameToIPAddressVerification)
                    {
                        IPAddress[] addresses;
                        // The name is kept only if it resolves back to a set containing the
                        // original address. The same timeout applies again, so a verified lookup
                        // can wait up to twice the timeout.
                        if (!NetworkHelper.TryResolveHostnameToIPAddresses(hostname, timeout, out addresses)
                            || !addresses.Any(ipAddress.Equals))
                        {
                            Logger.LogError("[HostnameResolver] (ResolveIPAddressToHostname) The hostname '{0}' resolved back to the IP address '{1}' which is different from the supplied IP address '{2}'. Hostname will be discarded.", hostname, String.Join(" ", (addresses ?? new IPAddress[0]).Select(x => x.ToString())), ipAddress);
                            hostname = null;
                        }
                    }
                }

                // Reject if empty string
                if (string.IsNullOrEmpty(hostname))
                {
                    // Every path without a usable name ends here, so callers get a non-empty
                    // hostname or an exception.
                    ThrowFailedToResolveIPAddressToHostnameException(ipAddress, null);
                }

                return hostname;
            }

            private static void GetHostEntryCallback(IAsyncResult result)
            {
                // The caller's instance comes back as the async state.
                var instance = result.AsyncState as HostnameResolver;

                lock (instance)
                {
                    try
                    {
                        var hostEntry = Dns.EndGetHostEntry(result);
                        instance.hostname = hostEntry.HostName;
                    }
                    catch (Exception e)
                    {
                        instance.exception = e;
                    }

                    // Wakes the caller waiting in ResolveIPAddressToHostname; because the fields
                    // are set inside the lock, the caller sees them once it reacquires the lock.
                    Monitor.Pulse(instance);
                }
            }
        }

        #endregion Helper Classes

        #region Helper methods

        internal static int GetOrderingScore(IPAddress ip)
        {
            var addrBytes = ip.GetAddressBytes();
            var ipV6 = ip.AddressFamily == AddressFamily.InterNetwork ? 1 : 2;
            return ((IPAddress.Loopback.Equals(ip) || IPAddress.IPv6Loopback.Equals(ip)) ? 1000
                   : (addrBytes[0] == 0xa9 || addrBytes[0] == 0xfe) ? 100
                   : 10) + ipV6;
        }

        internal static bool CheckConnectivity(IPAddress ip, int port, TimeSpan timeout)
        {
            try
            {
                using (var tcpClient = new TcpClient(ip.AddressFamily))
                {
                    var task = tcpClient.ConnectAsync(ip, port);
                    // True only if the connection completes within the timeout. A refused
                    // connection surfaces as an AggregateException wrapping a SocketException and
                    // ends as false. Disposing the client closes a connection that is still
                    // pending.
                    return task.Wait(timeout);
                }
            }
            catch (AggregateException ex) when (ex.InnerException is SocketException)
            {
            }
            catch (SocketException)
            {
                // catch it here to prevent logging more than once
            }
            catch (Exception e)
            {
                // Other errors are logged, while socket errors simply count as unreachable without
                // logging.
                Logger.LogError("[NetworkHelper] (CheckConnectivity) {0}", e.Message);
            }

            return false;
        }

        /// <summary>
        /// Always throws. A null errorMessage formats as empty, and TrimEnd drops any trailing
        /// whitespace left behind in that case.
        /// </summary>
        internal static void ThrowFailedToResolveHostnameToIPAddressException(string hostname, string errorMessage = null)
        {
            string exceptionMessage = string.Format(
                CultureInfo.CurrentCulture,
                Resources.Strings.ErrorFailedToResolveHostnameToIPAddress,
                hostname,
                errorMessage).TrimEnd();

            throw new InvalidOperationException(exceptionMessage);
        }

        /// <summary>
        /// Same pattern for reverse lookups, with the address in place of the hostname.
        /// </summary>
        internal static void ThrowFailedToResolveIPAddressToHostnameException(IPAddress ipAddress, string errorMessage = null)
        {
            string exceptionMessage = string.Format(
                CultureInfo.CurrentCulture,
                Resources.Strings.ErrorFailedToResolveIPAddressToHostname,
                ipAddress,
                errorMessage).TrimEnd();

            throw new InvalidOperationException(exceptionMessage);
        }

        #endregion Helper methods
    }
}
