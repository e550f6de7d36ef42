/*
 * Returns the configured proxy, or null so callers connect directly when proxy bypass is enabled
 * and a TCP connect to the proxy fails. The reachability result is reused for one minute before
 * the proxy is probed again.
 */
using ElteLix.PrintAgent.Logging;
using System;
using System.Net;
using System.Net.Sockets;

namespace ElteLix.PrintAgent.Communication
{
    public class WebProxyProvider : IWebProxyProvider
    {
        /// <summary>
        /// A result checked at time t is reused by calls up to t plus 60 seconds.
        /// </summary>
        private static TimeSpan CacheTimeout = TimeSpan.FromMinutes(1);

        private readonly WebProxy _webProxy;
        private readonly bool _proxyBypassEnabled;
        private bool _proxyReachable;
        /// <summary>
        /// MinValue makes the first call always run a check.
        /// </summary>
        private DateTime _lastCheck = DateTime.MinValue;

        public WebProxyProvider(WebProxy webProxy, bool proxyBypassEnabled)
        {
            _webProxy = webProxy;
            _proxyBypassEnabled = proxyBypassEnabled;
        }

        public WebProxy GetWebProxy()
        {
            // With no proxy, or with bypass turned off, no reachability check is made.
            if (_webProxy == null || !_proxyBypassEnabled) return _webProxy; // No proxy set or bypassing not enabled

            DateTime now = DateTime.UtcNow;

            if ((now - _lastCheck) > CacheTimeout)
            {
                _lastCheck = now;
                _proxyReachable = IsHostReachable(_webProxy.Address.DnsSafeHost, _webProxy.Address.Port);
            }
            else if (now < _lastCheck)
            {
                // When the clock moves back, the timestamp is reset so the cached result expires a
                // minute from now; the previous reachability result is kept until then.
                _lastCheck = now; // Time runs backward. Refresh with current time.
            }

            return _proxyReachable ? _webProxy : null; // null causes fall-back to direct connection.
        }

        private static bool IsHostReachable(string host, int port, int millisecondsTimeout = 2000)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // BeginConnect plus WaitOne puts a time limit on the connect; if it takes
                    // longer than millisecondsTimeout, the method returns false.
                    IAsyncResult ar = client.BeginConnect(host, port, null, null);

                    if (ar.AsyncWaitHandle.WaitOne(millisecondsTimeout))
                    {
                        // A refused connection completes the wait, and then EndConnect throws a
                        // SocketException that is treated as unreachable.
                        client.EndConnect(ar); // Ensure to complete the async operation
                        return true;
                    }
                }
            }
            catch (SocketException)
            {
                // Network or DNS error, or host not reachable
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[WebProxyProvider.IsHostReachable] Unexpected exception: {ex.Message}");
            }

            Logger.Log("[WebProxyProvider.IsHostReachable] Cannot reach proxy, fallback to proxy bypass.");
            return false;
        }
    }
}
