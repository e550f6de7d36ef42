/*
 * Covers four library helpers. PrintJobReleaseInformationFactory must round-trip device
 * information with an LPR or raw release target and optional SNMP settings through
 * serialize-and-create. Server-name resolution must treat this machine as local.
 * HeaderAnalysisStream must forward every write while handing the first bytes to a callback once.
 * List properties must keep items that contain commas and quotes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElteLix.SecureRelease.Contracts;
using ElteLix.SecureRelease.Library.ExtensionMethods;
using ElteLix.SecureRelease.Library.ReleaseTargets;
using Xunit;

namespace ElteLix.SecureRelease.Library.Tests
{
    public class ReleaseTargetTests
    {
        [Fact]
        public void ReleaseTarget_RoundTripsThroughItsXml()
        {
            var factory = PrintJobReleaseInformationFactory.Instance;
            var lpr = new DeviceInformation(new LprReleaseInformation(new NetworkEndpoint("printer1", 515), "secure")) { DisplayName = "Floor 2" };
            lpr.SnmpConnection = new SnmpConnectionInformation { Community = "public", Port = 161 };
            var raw = new DeviceInformation(new RawReleaseInformation(new NetworkEndpoint("printer2", 9100))) { DisplayName = "Lobby" };

            // The device id is passed to CreateDeviceInformation, and the devices read back carry
            // 7 and 8.
            DeviceInformation lprRead = factory.CreateDeviceInformation(7, factory.SerializeDeviceInformation(lpr));
            DeviceInformation rawRead = factory.CreateDeviceInformation(8, factory.SerializeDeviceInformation(raw));

            var lprTarget = Assert.IsType<LprReleaseInformation>(lprRead.ReleaseInformation);
            Assert.Equal(7, lprRead.DeviceId);
            Assert.Equal("Floor 2", lprRead.DisplayName);
            Assert.Equal("printer1", lprTarget.NetworkEndpoint.Address);
            Assert.Equal(515, lprTarget.NetworkEndpoint.Port);
            Assert.Equal("secure", lprTarget.PrintQueueName);
            Assert.Equal("public", lprRead.SnmpConnection.Community);
            Assert.Equal(161, lprRead.SnmpConnection.Port);
            Assert.Equal(9100, Assert.IsType<RawReleaseInformation>(rawRead.ReleaseInformation).NetworkEndpoint.Port);
            // A device saved without SNMP settings reads back with null, not with an empty object.
            Assert.Null(rawRead.SnmpConnection);
            // XML without a release target makes creation throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => factory.CreateDeviceInformation(1, "<DeviceInformation />"));
        }

        [Fact]
        public void ServerName_IsLocalForThisMachineOnly()
        {
            // The lowercased machine name must also count as local.
            Assert.True(ServerNameResolution.IsLocal(Environment.MachineName.ToLowerInvariant()));
            Assert.True(ServerNameResolution.IsLocal("localhost"));
            // The .invalid top-level domain never resolves, so this name cannot be local.
            Assert.False(ServerNameResolution.IsLocal("no-such-host.invalid"));
        }

        [Fact]
        public void HeaderAnalysisStream_PassesAllOnAndHandsTheFirstBytesToTheAnalyser()
        {
            var target = new MemoryStream();
            byte[] seen = null;
            int calls = 0;
            // With a header size of 4, the analyser gets the first four bytes once, while every
            // byte still reaches the target.
            var stream = new HeaderAnalysisStream(target, 4, header => { calls++; seen = ((MemoryStream)header).ToArray(); });

            stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            // The header fills during the second write: after 3 bytes and then 3 more, the
            // analyser sees bytes 1 to 4 and the target holds all six.
            stream.Write(new byte[] { 4, 5, 6 }, 0, 3);
            // The target is read before Close, so the bytes were passed on when they were written.
            byte[] written = target.ToArray();
            stream.Close();

            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, written);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, seen);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void ListProperty_RoundTripsValuesWithCommasAndQuotes()
        {
            // The items include a comma inside one value and quotes inside another, and both must
            // come back intact and in order.
            var values = new List<string> { "Red", "Black, White", "say \"hi\"" };

            Property property = PropertyFactoryExtensions.CreateListProperty("PrintGroups", values);

            Assert.Equal(values, PropertyFactoryExtensions.CreateListFromProperty(property));
            // An empty list round-trips to an empty list.
            Assert.Empty(PropertyFactoryExtensions.CreateListFromProperty(PropertyFactoryExtensions.CreateListProperty("None", new List<string>())));
        }
    }
}
