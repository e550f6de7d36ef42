/*
 * Tests how collected asset data becomes Device objects, how the acceptance filter rejects invalid
 * or duplicate devices within one collection pass, and how the batch poster splits a device list
 * into posts to the server. The Collected helper builds one AssetData record per call with a
 * serial number derived from the IP, so each IP gives a distinct identifier unless a MAC is
 * supplied. The poster test runs against an in-process HTTP server that records every batch and
 * its Authorization header. It then closes that server to check that undelivered devices and one
 * error per batch come back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Collectors;
using ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using Xunit;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Tests
{
    /// <summary>
    /// Membership in the "agent" collection shares the TestEnvironment fixture, and xUnit runs the
    /// collection's tests one after another, not in parallel.
    /// </summary>
    [Collection("agent")]
    public class DeviceProcessingTests
    {
        /// <summary>
        /// Builds a device the way collection would produce it: the serial is "SN-" plus the IP,
        /// the MAC defaults to null, and one meter value is stored under the meters namespace.
        /// </summary>
        private static Device Collected(string ip, string make = "Maker", string model = "Model 1", string mac = null)
        {
            var assetData = new AssetData()
                .AddValue(AssetDataNames.IPAddress, ip)
                .AddValue(AssetDataNames.Make, make)
                .AddValue(AssetDataNames.Model, model)
                .AddValue(AssetDataNames.SerialNumber, "SN-" + ip)
                .AddValue(AssetDataNames.MacAddress, mac)
                .AddValue(AssetDataNames.PrinterStatus, "idle")
                .AddValue(AssetDataNames.AssetMetersNS + ".Total", 1234);
            return AssetDeviceMapper.ToDevice(assetData, true);
        }

        [Fact]
        public void CollectedAssetDataIsMappedToDevices()
        {
            var device = Collected("10.0.0.5");

            Assert.Equal(new[] { "10.0.0.5", "Maker", "Model 1", "SN-10.0.0.5" }, new[] { device.IPAddress, device.Make, device.Model, device.SerialNumber });
            // With no MAC, the identifier joins make, model and serial with pipes.
            Assert.Equal("Maker|Model 1|SN-10.0.0.5", device.Identifier);
            Assert.Equal("idle", device.Status.PrinterStatus);
            // The integer meter value 1234 comes back from the mapper as the string "1234" in
            // Properties.
            Assert.Equal("1234", device.Properties["Asset.Meters.Total"]);
            // When a MAC is present, it replaces the make|model|serial identifier.
            Assert.Equal("00:11:22:33:44:55", Collected("10.0.0.6", mac: "00:11:22:33:44:55").Identifier);
        }

        [Fact]
        public void AcceptanceFilterRejectsInvalidAndDuplicateDevicesWithinACollection()
        {
            var filter = new DeviceAcceptanceFilter();
            // CollectionStarted opens a pass, and duplicate tracking applies within that pass.
            filter.CollectionStarted();

            Assert.True(filter.AcceptDevice(Collected("10.0.0.5", mac: "00-11-22-33-44-55")));
            // Same IP and a MAC differing only in separator style (dashes versus colons) counts as
            // a duplicate of both, so the MAC format does not matter for the comparison.
            var duplicate = Collected("10.0.0.5", mac: "00:11:22:33:44:55");
            Assert.False(filter.AcceptDevice(duplicate));
            // Reasons are flags, so a device rejected for two causes carries both bits.
            Assert.Equal(DeviceFilteredReason.DuplicateIPAddress | DeviceFilteredReason.DuplicateMacAddress, duplicate.FilteredReason);

            var noModel = Collected("10.0.0.7", model: null);
            Assert.False(filter.AcceptDevice(noModel));
            // A missing model gives only MissingModelDetails, with no address flags, because the
            // IP is new in this pass.
            Assert.Equal(DeviceFilteredReason.MissingModelDetails, noModel.FilteredReason);

            // An octet of 300 is outside 0–255, and an all-zero MAC is rejected as invalid. Both
            // reasons are set together.
            var badAddresses = new Device { IPAddress = "10.0.0.300", MacAddress = "00:00:00:00:00:00", Make = "M", Model = "X" };
            Assert.False(filter.AcceptDevice(badAddresses));
            Assert.Equal(DeviceFilteredReason.InvalidIPAddress | DeviceFilteredReason.InvalidMacAddress, badAddresses.FilteredReason);

            filter.CollectionCompleted();
            // After the pass is completed and a new one started, the same IP is accepted again, so
            // duplicate tracking resets with each pass.
            filter.CollectionStarted();
            Assert.True(filter.AcceptDevice(Collected("10.0.0.5")));
        }

        [Fact]
        public void BatchPosterPostsBatchesToTheServerAndReturnsWhatCouldNotBeDelivered()
        {
            var devices = Enumerable.Range(1, 5).Select(i => Collected("10.0.0." + i)).ToList();
            using (var server = new MpsServerStandIn())
            {
                using (var channelManager = new ChannelManager<IMetersAndAlertsService>(server.ServerUrl + "Agents", true, "agent-user", "agent-password", false))
                {
                    // A BatchSize of 2 over 5 devices gives three posts of 2, 2 and 1.
                    var poster = new DeviceBatchPoster("Discovery", "agent-1", channelManager) { BatchSize = 2 };
                    // The return value holds the devices that could not be delivered, and errors
                    // receives the failure messages.
                    IList<Device> rejected = poster.PostDevices(devices, out List<string> errors);

                    Assert.Empty(rejected);
                    Assert.Empty(errors);
                    // Item3 is the device array the server received for each post.
                    Assert.Equal(new[] { 2, 2, 1 }, server.DeviceBatches.Select(batch => batch.Item3.Length));
                    Assert.All(server.DeviceBatches, batch => Assert.Equal(Tuple.Create("agent-1", "Discovery"), Tuple.Create(batch.Item1, batch.Item2)));
                    // Identifiers arrive in the original order across all batches.
                    Assert.Equal(devices.Select(d => d.Identifier), server.DeviceBatches.SelectMany(batch => batch.Item3).Select(d => d.Identifier));
                    // Every request carries Basic authentication built from the UTF-8 bytes of
                    // "user:password" in base64.
                    Assert.All(server.Authorizations, header => Assert.Equal("Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("agent-user:agent-password")), header));
                }

                // Closing both hosts makes every later post fail to reach the server.
                server.Dispose();
                using (var channelManager = new ChannelManager<IMetersAndAlertsService>(server.ServerUrl + "Agents", true, null, null, false))
                {
                    IList<Device> rejected = new DeviceBatchPoster("Status", "agent-1", channelManager) { BatchSize = 2 }.PostDevices(devices, out List<string> errors);

                    // On failure, all five devices come back in their original order, with one
                    // error per failed batch (three).
                    Assert.Equal(devices, rejected);
                    Assert.Equal(3, errors.Count);
                }
            }
        }
    }
}
