/*
 * Runs SnmpAssetDiscoveryPing over two loopback assets: the agent from the shared "snmpd" fixture,
 * and the next port up, where nothing answers. The theory runs once with a community string and
 * once with v3 credentials. Events raised during discovery are gathered into lists. The assertions
 * then check the discovered count, the single silent asset, that progress was reported, and the
 * data from both the ping and the profile's collection step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.Snmp;
using Xunit;

namespace ElteLix.AssetManagement.Tests
{
    [Collection("snmpd")]
    public class DiscoveryTests
    {
        private readonly SnmpAgentFixture agent;

        public DiscoveryTests(SnmpAgentFixture agent)
        {
            this.agent = agent;
        }

        /// <summary>
        /// Shared by other test classes, this helper copies the default collection and SNMP
        /// settings into a mutable configuration. It then aims them at the given port with a 500 ms
        /// timeout and two retries, so an address that never answers fails quickly.
        /// </summary>
        internal static MutableAssetManagementConfiguration Configuration(int port)
        {
            var defaults = AssetManagementConfiguration.Default;
            var configuration = new MutableAssetManagementConfiguration(defaults.CollectionSettings, defaults.SnmpConfiguration);
            configuration.SnmpConfiguration.DefaultPort = port;
            configuration.SnmpConfiguration.RequestTimeout = 500;
            configuration.SnmpConfiguration.RequestRetries = 2;
            return configuration;
        }

        /// <summary>
        /// Each asset is a loopback address with the community "public"; only the port differs
        /// between the responder and the silent device.
        /// </summary>
        private IAsset Device(int port) => new Asset.Asset(new SnmpAssetAddress(IPAddress.Loopback, port, "public"));

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DiscoverFindsTheAgentAndCollectsWithTheProfile(bool v3)
        {
            var protocol = v3
                ? new SnmpProtocolConfiguration(new V3SnmpProtocolConfiguration("v3", "", SnmpAgentFixture.V3User, "SHA", SnmpAgentFixture.V3AuthPassword, "AES", SnmpAgentFixture.V3PrivacyPassword))
                : new SnmpProtocolConfiguration("public");
            // CollectionAfterPing makes discovery run the profile's collection on each asset that
            // answered the ping, which the model and meter assertions depend on.
            var discovery = new SnmpAssetDiscoveryPing(Configuration(agent.Port), AssetDataCollectorProfileFactory.Factory.Profile("Discovery"),
                new SnmpProtocolConfigurations(new List<ISnmpProtocolConfiguration> { protocol }), SnmpPingControlOption.CollectionAfterPing);
            discovery.CancellationTokenSource = new CancellationTokenSource();
            var collected = new List<AssetDataCollectedEventArgs>();
            var notResponded = new List<IAsset>();
            int progress = 0;
            AssetDiscoveryOperationCompletedEventArgs completed = null;
            // Events may come from several threads, so the lists are locked and the progress
            // counter is updated with Interlocked.
            discovery.AssetDataCollected += (s, e) => { lock (collected) collected.Add(e); };
            discovery.AssetNotRespondedToPing += (s, e) => { lock (notResponded) notResponded.Add(e.Asset); };
            discovery.OperationProgress += (s, e) => Interlocked.Increment(ref progress);
            discovery.OperationCompleted += (s, e) => completed = (AssetDiscoveryOperationCompletedEventArgs)e;

            var silent = Device(agent.Port + 1);
            // Discover returns only when the operation has ended, since the assertions read the
            // collected results straight after it without waiting.
            discovery.Discover(new AssetProvider(new[] { Device(agent.Port), silent }));

            Assert.NotNull(completed);
            Assert.Equal(1, completed.DiscoveredAssets);
            Assert.Equal(new[] { silent }, notResponded);
            Assert.True(progress > 0);
            // Ping data and collection data are expected in separate events: Single fails if the
            // system name or the model appears in anything other than exactly one event.
            var ping = collected.Single(e => e.AssetData.HasValueFor("Asset.SystemName")).AssetData;
            Assert.Equal("testprinter", ping["Asset.SystemName"]);
            // The "Collection" part of the profile ran on the responder.
            var data = collected.Select(e => e.AssetData).Single(d => d.HasValueFor("Asset.Model"));
            Assert.Equal("HP", data["Asset.Make"]);
            Assert.Equal("LaserJet 400 M401", data["Asset.Model"]);
            Assert.Equal(12345L, data.GetValue<long>("Asset.Meters.LifeCount"));
        }
    }
}
