/*
 * Checks RemotingHelper's server channel setup and its client-side lookup of registered well-known
 * types, using a service and a client registered in the same AppDomain on a free loopback port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using ElteLix.Library;
using Xunit;

namespace ElteLix.Library.Tests
{
    public class RemotingHelperTests
    {
        public class Greeter : MarshalByRefObject
        {
            public string Greet(string name) { return "Hello " + name + " from " + GetType().Name; }
        }

        // The server publishes a subclass: a type registered as a client type in this AppDomain
        // cannot be created locally as the service object.
        public class GreeterService : Greeter
        {
        }

        [Fact]
        public void ServerChannelAndClientLookupTalkOverLoopback()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The listener only finds a free port number and is stopped again before remoting
            // binds it.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Assert.True(RemotingHelper.ConfigureRemotingForServers(port));
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(GreeterService), "Greeter.rem", WellKnownObjectMode.Singleton);
            RemotingConfiguration.RegisterWellKnownClientType(typeof(Greeter), "tcp://127.0.0.1:" + port + "/Greeter.rem");
            // The type cache is refreshed after registration so GetObject can see the client type
            // just added.
            RemotingHelper.RefreshTypeCache();

            var greeter = (Greeter)RemotingHelper.GetObject(typeof(Greeter));

            Assert.True(RemotingServices.IsTransparentProxy(greeter));
            // The greeting names GreeterService, which shows the call ran on the server object
            // behind the proxy.
            Assert.Equal("Hello lib from GreeterService", greeter.Greet("lib"));
            // A type that has no client registration makes GetObject throw RemotingException.
            Assert.Throws<RemotingException>(() => RemotingHelper.GetObject(typeof(string)));
        }
    }
}
