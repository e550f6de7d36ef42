/*
 * Covers IPv4 range parsing and enumeration, CIDR network and broadcast addresses, and
 * consolidation of ranges with exclusions. It also covers range discovery from local adaptors and
 * hostname lookup with a time-out. The event tests check that the singleton EventManager routes a
 * published event only to subscribers whose correlation identifier matches.
 */
using System;
using System.Linq;
using System.Net;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Eventing;
using ElteLix.AssetManagement.Library.IPAddressEnumeration;
using ElteLix.AssetManagement.Library.Networking;
using Xunit;

namespace ElteLix.AssetManagement.Tests
{
    // Run alone: the DNS lookup waits on the thread pool, which the parallel SNMP tests keep busy.
    [CollectionDefinition("network", DisableParallelization = true)]
    public class NetworkCollection { }

    [Collection("network")]
    public class NetworkAndEventTests
    {
        [Fact]
        public void RangesCidrAndConsolidation()
        {
            var range = new IPv4AddressRange("192.168.1.250-192.168.2.2");
            Assert.Equal(new[] { "192.168.1.250", "192.168.1.251", "192.168.1.252", "192.168.1.253", "192.168.1.254", "192.168.1.255", "192.168.2.0", "192.168.2.1", "192.168.2.2" },
                         range.Select(a => a.ToString()));

            // A /30 clears the low two bits: 77 becomes 76 for the network address, and 76 + 3 =
            // 79 for the broadcast address, so the given host need not be the network address.
            var cidr = new IPv4CidrCollection("10.0.0.77/30");
            Assert.Equal(IPAddress.Parse("10.0.0.76"), cidr.NetworkAddress);
            Assert.Equal(IPAddress.Parse("10.0.0.79"), cidr.BroadcastAddress);
            // An address without a prefix length is rejected.
            Assert.Throws<ArgumentException>(() => new IPv4CidrCollection("10.0.0.1"));

            var merged = IPv4AddressRange.Consolidate(
                new[] { new IPv4AddressRange("10.0.0.1-10.0.0.20"), new IPv4AddressRange("10.0.0.10-10.0.0.30"), new IPv4AddressRange("10.0.1.1") },
                new[] { new IPv4AddressRange("10.0.0.5-10.0.0.6") });
            Assert.Equal(new[] { "10.0.0.1-10.0.0.4", "10.0.0.7-10.0.0.30", "10.0.1.1" }, merged.Select(r => r.ToString()));
        }

        [Fact]
        public void RangeEndingAtTheHighestAddressStops()
        {
            var range = new IPv4AddressRange("255.255.255.254-255.255.255.255");
            Assert.Equal(new[] { "255.255.255.254", "255.255.255.255" }, range.Take(3).Select(a => a.ToString()));
        }

        [Fact]
        public void LocalAdaptorsAndNameLookups()
        {
            // Loopback adaptors are not scanned; every range found is IPv4.
            Assert.All(NetworkHelper.GetIPRangesFromLocalAdaptors(), r => Assert.NotEqual(127, r.StartHostAddress.GetAddressBytes()[0]));
            // Either an IPv4 or IPv6 loopback address satisfies the check, while the reserved
            // .invalid domain must fail within the time-out.
            Assert.True(NetworkHelper.TryResolveHostnameToIPAddress("localhost", TimeSpan.FromSeconds(5), out var address));
            Assert.True(IPAddress.IsLoopback(address));
            Assert.False(NetworkHelper.TryResolveHostnameToIPAddress("no-such-host.invalid", TimeSpan.FromSeconds(5), out _));
        }

        [Fact]
        public void PublishedEventsReachTheirSubscriberOnly()
        {
            // Both subscribers share the "Discovery" scope and differ only in the correlation
            // identifier.
            using (var subscriber = new AssetCollectedEventSubscriber("Discovery", "run-1"))
            using (var other = new AssetCollectedEventSubscriber("Discovery", "run-2"))
            {
                AssetDataCollectedEventArgs received = null;
                var delivered = new System.Threading.ManualResetEventSlim();
                int otherCount = 0;
                subscriber.AssetDataCollected += (s, e) => { received = e; delivered.Set(); };
                other.AssetDataCollected += (s, e) => otherCount++;
                Library.Eventing.EventManager.Instance.Add(subscriber);
                Library.Eventing.EventManager.Instance.Add(other);
                try
                {
                    var data = new AssetData { ["Asset.Model"] = "M1" };
                    // The event is published with correlation identifier run-1, so only the first
                    // subscriber should receive it.
                    subscriber.PublishEvent("run-1", "AssetDataCollected", new AssetDataCollectedEventArgs(null, data));

                    // Delivery is asynchronous (each receiver has its own queue).
                    Assert.True(delivered.Wait(System.TimeSpan.FromSeconds(10)));
                    Assert.Equal("M1", received.AssetData["Asset.Model"]);
                    Assert.Equal(0, otherCount);
                }
                finally
                {
                    // EventManager is a singleton, so both subscribers are removed before disposal
                    // to keep them from receiving events in other tests.
                    Library.Eventing.EventManager.Instance.Remove(subscriber);
                    Library.Eventing.EventManager.Instance.Remove(other);
                }
            }
        }

        /// <summary>
        /// A minimal concrete subscriber built from a correlation identifier alone, with no event
        /// path.
        /// </summary>
        private sealed class CorrelationSubscriber : Library.Eventing.OperationEventSubscriber
        {
            public CorrelationSubscriber(string correlationIdentifier) : base(correlationIdentifier) { }
        }

        [Fact]
        public void SubscriberWithoutPathAcceptsItsCorrelationIdentifierOnly()
        {
            using (var subscriber = new CorrelationSubscriber("run-1"))
            {
                // The two URIs have the same path and event name and differ only in the
                // correlation identifier, so acceptance is decided by that identifier.
                Assert.True(subscriber.Accepted(new Library.Eventing.Event { EventUri = Library.Eventing.EventSubscriber.CreateEventUri("AssetManagement/Discovery", "OperationStarted", "run-1") }));
                Assert.False(subscriber.Accepted(new Library.Eventing.Event { EventUri = Library.Eventing.EventSubscriber.CreateEventUri("AssetManagement/Discovery", "OperationStarted", "run-2") }));

                var started = 0;
                subscriber.OperationStarted += (sender, args) => started++;
                // Process dispatches on the event name in the URI, raising OperationStarted once
                // for this event.
                subscriber.Process(new Library.Eventing.Event { EventUri = Library.Eventing.EventSubscriber.CreateEventUri("AssetManagement/Discovery", "OperationStarted", "run-1"), EventArgs = new Library.OperationStartedEventArgs() });
                Assert.Equal(1, started);
            }
        }
    }
}
