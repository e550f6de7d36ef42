/*
 * Builds beacon service channels for the server URL in local configuration, signed with the
 * current agent identity and routed through one shared proxy provider. BeaconService lazily
 * creates a default channel and reuses it, while CreateNewBeaconService always builds a fresh one.
 * SetBeaconServiceMock overwrites that cached channel.
 */
using System;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Registration;

namespace ElteLix.PrintAgent.Communication
{
    public static class Channels
    {
        static IBeaconService beaconService;
        static IWebProxyProvider webProxyProvider;

        public static IBeaconService BeaconService
        {
            get
            {
                // Created on first access, then the same instance is returned until
                // SetBeaconServiceMock replaces it.
                if (beaconService == null)
                {
                    beaconService = CreateNewBeaconService();
                }
                return beaconService;
            }
        }

        public static IBeaconService CreateNewBeaconService(TimeSpan? operationTimeout = null)
        {
            var baseUri = new Uri(LocalConfig.Current.ServerUrl);
            var proxyProvider = GetCachedWebProxyProvider();
            var cm = new ChannelManager<IBeaconService>(baseUri, AgentIdentity.Current, proxyProvider);
            // With a null timeout, RequestTimeout keeps whatever default ChannelManager sets.
            if (operationTimeout.HasValue)
                cm.RequestTimeout = operationTimeout.Value;

            return cm.GetChannel();
        }

        public static void SetBeaconServiceMock(IBeaconService mock)
        {
            // Passing null makes the next BeaconService access build a real channel again.
            beaconService = mock;
        }

        public static IWebProxyProvider GetCachedWebProxyProvider()
        {
            // Built from the proxy settings read on the first call, so later configuration changes
            // do not reach it.
            webProxyProvider = webProxyProvider ?? new WebProxyProvider(LocalConfig.Current.WebProxy, LocalConfig.Current.ProxyBypassEnabled);
            return webProxyProvider;
        }
    }
}
