/*
 * Hosts a small implementation of the web device contract in a WCF WebServiceHost on a random
 * local port. It then fetches two URLs with WebClient, and the call each one records shows which
 * operation its URI template reached.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using ElteLix.SecureRelease.Contracts;
using Xunit;

namespace ElteLix.SecureRelease.Contracts.Tests
{
    public class WebContractTests
    {
        /// <summary>
        /// Single instance mode makes the host use the given object, so the test reads LastCall on
        /// the same instance that served the request.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class Devices : IWebSecureReleaseDeviceOperations
        {
            public string LastCall;

            public Message GetDeviceList()
            {
                return Answer("list");
            }

            public Message GetDevice(string identifier)
            {
                return Answer("device " + identifier);
            }

            public Message DeviceOperation(string operation, string identifiers)
            {
                return Answer(operation + " " + identifiers);
            }

            /// <summary>
            /// Records which operation ran and returns an empty message, since the response body is
            /// not checked.
            /// </summary>
            private Message Answer(string call)
            {
                LastCall = call;
                return Message.CreateMessage(MessageVersion.None, null);
            }
        }

        [Fact]
        public void DeviceContract_HostsAndRoutesItsUriTemplates()
        {
            var devices = new Devices();
            // A port that is already in use is retried with a new random port up to five times; on
            // the sixth attempt the exception propagates.
            for (int attempt = 0; ; attempt++)
            {
                string address = "http://127.0.0.1:" + new Random().Next(20000, 40000) + "/Devices";
                var host = new WebServiceHost(devices, new Uri(address));
                try
                {
                    host.Open();
                }
                catch (AddressAlreadyInUseException) when (attempt < 5)
                {
                    // Abort releases the failed host before the next attempt builds a new one.
                    host.Abort();
                    continue;
                }

                try
                {
                    using (var client = new WebClient())
                    {
                        // A path segment after the base address reaches GetDevice with that
                        // segment as the identifier, while the base address with only a trailing
                        // slash reaches GetDeviceList.
                        client.DownloadString(address + "/4");
                        Assert.Equal("device 4", devices.LastCall);
                        client.DownloadString(address + "/");
                        Assert.Equal("list", devices.LastCall);
                    }
                }
                finally
                {
                    host.Abort();
                }

                // Leaves the retry loop after the one successful run.
                return;
            }
        }
    }
}
