using System;
using System.Net;
using System.Net.Sockets;
using ElteLix.Library.Utility;
using ElteLix.Library.Log;
using ElteLix.Library.Platform;
using ElteLix.PrintAgent.Services;

namespace ElteLix.PrintAgent.Communication
{
    public class WebProxyProvider : IWebProxyProvider
    {
        private readonly WebProxy _webProxy;
        private readonly bool _proxyBypassEnabled;

        private bool _proxyReachable = false;
        private DateTime _lastCheck = DateTime.MinValue;
        private static TimeSpan CacheTimeout = TimeSpan.FromMinutes(1);

        public WebProxyProvider(WebProxy webProxy, bool proxyBypassEnabled)
        {
            _webProxy = webProxy;
            _proxyBypassEnabled = proxyBypassEnabled;
        }

        /// <summary>
        /// Returns null when no proxy is set; with bypass enabled, also null when the last
        /// reachability probe failed.
        /// </summary>
        public WebProxy GetWebProxy()
        {
            if (_webProxy == null)
                return null;

            if (_proxyBypassEnabled)
            {
                //check to see if the proxy is reachable first
                if (DateTime.Now.Subtract(_lastCheck) >= CacheTimeout)
                {
                    // When the proxy bypasses WebRequestProxy.Address, that host is probed on
                    // its own port.
                    var bypassed = _webProxy.IsBypassed(WebRequestProxy.Address);
                    var host = bypassed ? WebRequestProxy.Address.Host : _webProxy.Address.Host;
                    var port = bypassed ? WebRequestProxy.Address.Port : _webProxy.Address.Port;

                    _proxyReachable = IsHostReachable(host, port);
                    _lastCheck = DateTime.Now;
                }

                //try the proxy for real traffic
                return _proxyReachable ? _webProxy : null;
            }
            else
            {
                //dont bypass the proxy
                return _webProxy;
            }
        }

        private static bool IsHostReachable(string host, int port, int millisecondsTimeout = 2000)
        {
            var reachable = false;

            try
            {
                using (var client = new TcpClient())
                {
                var connectResult = client.BeginConnect(host, port, null, null);
                // Waits at most the timeout; a connect still pending after that counts as
                // unreachable, and the client is closed.
                if (connectResult != null && connectResult.AsyncWaitHandle.WaitOne(millisecondsTimeout, false))
                {
                    client.EndConnect(connectResult);

                    if (client.Connected)
                        reachable = true;

                    client.Close();
                }
                }
            }
            catch
            {
                //any issues connecting to the host, assume unreachable
                reachable = false;
            }

            return reachable;
        }
    }
}
