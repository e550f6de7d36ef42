/*
 * Checks session routing selection and network helpers. SessionSelectorTests pairs a fixed list of
 * routing keys with a counter that the test controls through NextNumberGenerator. This shows exact
 * matching next to case-insensitive prefix matching that rotates through the matches.
 * UtilitiesTests check CIDR membership, the conversion between masks and prefix bit counts,
 * handling of IPv4-mapped IPv6 addresses, and local address discovery against a real loopback
 * listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Evritro.Mps.JsonRpc.Tests
{
    public class SessionSelectorTests
    {
        /// <summary>
        /// Three routing keys, two of them sharing the "site-a" prefix; only listing and lookup are
        /// implemented, and getting an exchange throws.
        /// </summary>
        sealed class SessionList : IConnectionSessionHost
        {
            readonly List<string> sessions = new List<string> { "site-a#1", "site-a#2", "site-b#1" };
            public bool ContainsSession(string routingKey) => sessions.Contains(routingKey);
            public IEnumerable<string> ListSessions() => sessions;
            public IJsonRpcExchange GetJsonRpcExchange(string routingKey, RouteSelection routeSelection) => throw new NotSupportedException();
        }

        [Fact]
        public void SelectsByExactRouteOrRoundRobinByPrefix()
        {
            var host = new SessionList();
            var n = 0;
            // The counter yields 0, 1, 2, … on successive calls and is set to -3 later; the
            // selector uses the number to choose among several matches.
            var selector = new SessionSelector { NextNumberGenerator = () => n++ };

            Assert.Equal("site-b#1", selector.SelectSession(host, "site-b#1", RouteSelection.Exact));
            // Exact needs the whole key, so the bare prefix "site-b" matches nothing.
            Assert.Null(selector.SelectSession(host, "site-b", RouteSelection.Exact));
            // A blank route gives null even in AnyMatched mode.
            Assert.Null(selector.SelectSession(host, " ", RouteSelection.AnyMatched));

            // "SITE-A" matches both site-a keys regardless of case; with the counter at 0 the
            // first is chosen, and at 1 the second.
            Assert.Equal("site-a#1", selector.SelectSession(host, "SITE-A", RouteSelection.AnyMatched));
            Assert.Equal("site-a#2", selector.SelectSession(host, "SITE-A", RouteSelection.AnyMatched));
            // A negative number still lands on a match: with -3 and two site-a matches the second
            // is chosen, and with -2 and one site-b match that one is chosen.
            n = -3;
            Assert.Equal("site-a#2", selector.SelectSession(host, "site-a", RouteSelection.AnyMatched));
            Assert.Equal("site-b#1", selector.SelectSession(host, "site-b", RouteSelection.AnyMatched));
            Assert.Null(selector.SelectSession(host, "site-c", RouteSelection.AnyMatched));
        }
    }

    public class UtilitiesTests
    {
        [Fact]
        public void CidrAndMaskRules()
        {
            Assert.True(Utilities.IsIpInSubnet(IPAddress.Parse("192.168.1.77"), "192.168.1.0/24"));
            Assert.False(Utilities.IsIpInSubnet(IPAddress.Parse("192.168.2.77"), "192.168.1.0/24"));
            Assert.True(Utilities.IsIpInSubnet(IPAddress.Parse("10.200.3.4"), "10.0.0.0/8"));
            // A CIDR with no prefix, with a prefix over 32, or with a network part that is not an
            // address gives false rather than an exception.
            Assert.False(Utilities.IsIpInSubnet(IPAddress.Parse("192.168.1.77"), "192.168.1.0"));
            Assert.False(Utilities.IsIpInSubnet(IPAddress.Parse("192.168.1.77"), "192.168.1.0/33"));
            Assert.False(Utilities.IsIpInSubnet(IPAddress.Parse("192.168.1.77"), "host/24"));

            Assert.Equal(20, Utilities.GetSubnetPrefixBits(IPAddress.Parse("255.255.240.0")));
            Assert.Equal(IPAddress.Parse("255.255.240.0"), Utilities.FromSubnetPrefixBits(20));
            Assert.Equal(IPAddress.Parse("255.255.255.255"), Utilities.FromSubnetPrefixBits(32));
            Assert.Equal(IPAddress.Any, Utilities.FromSubnetPrefixBits(0));
            Assert.Throws<ArgumentException>(() => Utilities.FromSubnetPrefixBits(33));
            // An IPv4-mapped IPv6 address is unwrapped to its IPv4 form.
            Assert.Equal(IPAddress.Parse("10.1.2.3"), Utilities.GetIPv4FromNetworkInterfaces(IPAddress.Parse("::ffff:10.1.2.3")));
        }

        [Fact]
        public void IPv6AddressesAreCheckedAgainstAnIPv4CidrWithoutThrowing()
        {
            // Mapped addresses are compared by their IPv4 part; a pure IPv6 address such as ::1
            // just gives false.
            Assert.True(Utilities.IsIpInSubnet(IPAddress.Parse("::ffff:192.168.1.77"), "192.168.1.0/24"));
            Assert.False(Utilities.IsIpInSubnet(IPAddress.Parse("::ffff:192.168.2.77"), "192.168.1.0/24"));
            Assert.False(Utilities.IsIpInSubnet(IPAddress.IPv6Loopback, "192.168.1.0/24"));
        }

        [Fact]
        public void LocalAddressAndSubnet()
        {
            // Port 0 lets the operating system pick a free port, which the URI then reads back.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var uri = "ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            Assert.Equal(IPAddress.Loopback, Utilities.GetLocalEndpoint(uri));
            listener.Stop();
            Assert.Null(Utilities.GetLocalEndpoint(uri));

            var local = Utilities.GetLocalIpAddress();
            Assert.NotNull(local);
            var subnet = Utilities.GetSubnetFromLocalAddress(local);
            // A subnet may not be found for the local address on every host; when one is found,
            // the address must lie inside it.
            if (subnet != null)
                Assert.True(Utilities.IsIpInSubnet(local, subnet));
        }
    }
}
