using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Snmp;
using Xunit;

namespace ElteLix.AssetManagement.Tests
{
    [Collection("snmpd")]
    public class ProfileCollectionTests
    {
        private readonly SnmpAgentFixture agent;

        public ProfileCollectionTests(SnmpAgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void CollectRunsValuesTablesAndProcessingInstructions()
        {
            IAssetDataCollectorProfile profile = CollectorProfileLoader.LoadFromFile<AssetDataCollectorProfile.AssetDataCollectorProfile>(
                Path.Combine(SnmpAgentFixture.TestDataDirectory, "TestProfile.xml"));
            var asset = new Asset.Asset(new SnmpAssetAddress(IPAddress.Loopback, agent.Port, "public"));

            var data = profile.Collect(asset, DiscoveryTests.Configuration(agent.Port));

            Assert.Equal(24690d, System.Convert.ToDouble(data["Asset.Meters.LifeCount"]));
            var interfaces = (DataTable)data["Interfaces"];
            Assert.Contains(interfaces.Rows.Cast<DataRow>(), row => (string)row["ifDescr"] == "lo");
            Assert.Equal(interfaces.Rows.Cast<DataRow>().Sum(row => System.Convert.ToDouble(row["ifIndex"])), System.Convert.ToDouble(data["IndexSum"]));
            // The post-processor strips the make from the model: "HP LaserJet 400 M401" gives "LaserJet 400 M401".
            Assert.Equal("HP", data["Asset.Make"]);
            Assert.Equal("LaserJet 400 M401", data["Asset.Model"]);
            Assert.Equal("Test", data["ProfileName"]);
        }
    }
}
