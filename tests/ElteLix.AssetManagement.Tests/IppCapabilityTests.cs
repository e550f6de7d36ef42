/*
 * Starts an in-process IPP server on loopback. It then checks that IppCapability, given only an
 * SNMP asset address, finds the printer's IPP URL and stores it under Asset.IppUrl in the data it
 * returns.
 */
using System.Net;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Snmp;
using ElteLix.AssetManagement.Snmp.Collectors;
using ElteLix.IppCore.Server;
using Xunit;

namespace ElteLix.AssetManagement.Tests
{
    public class IppCapabilityTests
    {
        [Fact]
        public void ProbeFindsTheIppUrlOfThePrinter()
        {
            // The probe asks ipp://<device>/ and ipp://<device>/ipp/print/ on the IPP port (631).
            using (var server = new IppServer("Test Printer", "ipp://127.0.0.1:631/ipp/print/", null))
            {
                server.Start();
                var asset = new Asset.Asset(new SnmpAssetAddress(IPAddress.Loopback, 161, "public"));

                // The probe starts from an empty AssetData and a null third argument; the URL is
                // read from the returned data.
                var data = new IppCapability().Collect(asset, new AssetData(), null);

                Assert.StartsWith("ipp://127.0.0.1", (string)data["Asset.IppUrl"]);
            }
        }
    }
}
