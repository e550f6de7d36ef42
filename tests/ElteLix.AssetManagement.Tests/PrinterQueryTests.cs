/*
 * Queries printer details from the fixture agent: make and model, serial number, online state for
 * both a responding port and a silent one, and life count with status. It also runs a status ping
 * over a responding and a silent asset. Short time-outs come from DiscoveryTests.Configuration,
 * and the silent device is the agent's port plus one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Collectors;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.Snmp;
using Xunit;

namespace ElteLix.AssetManagement.Tests
{
    [Collection("snmpd")]
    public class PrinterQueryTests
    {
        private readonly SnmpAgentFixture agent;

        public PrinterQueryTests(SnmpAgentFixture agent)
        {
            this.agent = agent;
        }

        /// <summary>
        /// Same loopback asset helper as in DiscoveryTests; only the port decides whether the
        /// device answers.
        /// </summary>
        private IAsset Device(int port) => new Asset.Asset(new SnmpAssetAddress(IPAddress.Loopback, port, "public"));

        [Fact]
        public void MakeModelSerialNumberAndOnlineState()
        {
            // The printer queries need only the SNMP part of the shared test configuration.
            var configuration = DiscoveryTests.Configuration(agent.Port).SnmpConfiguration;
            var makeModel = PrinterMakeModel.GetMakeModel(Device(agent.Port), configuration);
            Assert.Equal("HP", makeModel.Make);
            Assert.Equal("LaserJet 400 M401", makeModel.Model);

            // The serial number query returns a result that also carries make and model; only the
            // serial number is checked here.
            var withSerial = PrinterMakeModelSerialNumber.GetMakeModelSerialNumber(Device(agent.Port), configuration);
            Assert.Equal("CNB1234567", withSerial.SerialNumber);

            // hrDeviceStatus running(2), hrPrinterStatus idle(3), no error bits: the rules say Online;
            // collection from a device that does not answer fails (time-out): Faulted.
            Assert.Equal(OnlineState.Online, PrinterOnlineState.GetOnlineState(Device(agent.Port), configuration).State);
            Assert.Equal(OnlineState.Faulted, PrinterOnlineState.GetOnlineState(Device(agent.Port + 1), configuration).State);
        }

        [Fact]
        public void LifeCountStatus()
        {
            // This query takes the agent's endpoint directly rather than an asset and
            // configuration.
            var status = PrinterLifeCountStatus.GetStatus(agent.EndPoint);
            Assert.Equal(12345, status.LifeCount);
            Assert.Equal(AssetDataEnums.PrinterStatus.Idle, status.Status);
        }

        [Fact]
        public void StatusPingReportsRespondersAndSilentAssets()
        {
            // Unlike discovery, the status ping takes a plain list of community strings instead of
            // protocol configurations.
            var statusPing = new SnmpAssetStatusPing(DiscoveryTests.Configuration(agent.Port), AssetDataCollectorProfileFactory.Factory.Profile("Discovery"), new[] { "public" });
            statusPing.CancellationTokenSource = new CancellationTokenSource();
            var responded = new List<IAsset>();
            var silent = new List<IAsset>();
            AssetDiscoveryOperationCompletedEventArgs completed = null;
            statusPing.AssetDataCollected += (s, e) => { lock (responded) responded.Add(e.Asset); };
            statusPing.AssetNotRespondedToPing += (s, e) => { lock (silent) silent.Add(e.Asset); };
            statusPing.OperationCompleted += (s, e) => completed = (AssetDiscoveryOperationCompletedEventArgs)e;
            var up = Device(agent.Port);
            var down = Device(agent.Port + 1);

            statusPing.Status(new AssetProvider(new[] { up, down }));

            // A responder may raise more than one AssetDataCollected event, hence Distinct; the
            // silent list is compared as is, so exactly one not-responded event is expected.
            Assert.Equal(new[] { up }, responded.Distinct());
            Assert.Equal(new[] { down }, silent);
            Assert.Equal(1, completed.DiscoveredAssets);
        }
    }
}
