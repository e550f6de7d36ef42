/*
 * Builds a beacon service and a proxy provider on first use and caches both as static fields for
 * the whole process.
 */
using System;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Services;

namespace ElteLix.PrintAgent.Communication
{
	public static class Channels
	{
		private static IBeaconService beaconService;
		private static IWebProxyProvider webProxyProvider;

		public static IBeaconService BeaconService
		{
			get
			{
                if(beaconService == null)
                {
                    // The shared service uses the cached proxy provider.
                    beaconService = new BeaconService(Channels.GetCachedWebProxyProvider());
                }
				return Channels.beaconService;
			}
		}

        /// <summary>
        /// Each call builds a new service, unlike the cached BeaconService.
        /// </summary>
        public static IBeaconService CreateNewBeaconService(TimeSpan? operationTimeout = null)
        {
            return new BeaconService(Channels.GetCachedWebProxyProvider(), operationTimeout);
        }

		/// <summary>
		/// Passing null makes the next BeaconService access build a new instance.
		/// </summary>
		public static void SetBeaconServiceMock(IBeaconService mock)
		{
			beaconService = mock;
		}

        public static IWebProxyProvider GetCachedWebProxyProvider()
        {
            if (webProxyProvider == null)
                webProxyProvider = new WebProxyProvider(null, false);
            return webProxyProvider;
        }
	}
}
