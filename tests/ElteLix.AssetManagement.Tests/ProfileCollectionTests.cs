/*
 * Covers profile-driven collection. A profile XML is loaded from the fixture's test data directory
 * and run against the agent, and a profile whose typename names a custom subclass is checked. It
 * also tests the AssignTo processor with a regex capture, and expression evaluation of hex and
 * Unicode literals and of a decimal point under a comma culture.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.SimpleExpressionEvaluator;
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
            // The Interfaces table is returned as a DataTable with ifDescr and ifIndex columns;
            // IndexSum is checked against a sum recomputed from its rows.
            var interfaces = (DataTable)data["Interfaces"];
            Assert.Contains(interfaces.Rows.Cast<DataRow>(), row => (string)row["ifDescr"] == "lo");
            Assert.Equal(interfaces.Rows.Cast<DataRow>().Sum(row => System.Convert.ToDouble(row["ifIndex"])), System.Convert.ToDouble(data["IndexSum"]));
            // The post-processor strips the make from the model: "HP LaserJet 400 M401" gives "LaserJet 400 M401".
            Assert.Equal("HP", data["Asset.Make"]);
            Assert.Equal("LaserJet 400 M401", data["Asset.Model"]);
            Assert.Equal("Test", data["ProfileName"]);
        }

        /// <summary>
        /// Collect is implemented explicitly, so only calls made through IAssetDataCollectorProfile
        /// reach it, and it returns the same value whatever the asset.
        /// </summary>
        public class FixedDataProfile : AssetDataCollectorProfile.AssetDataCollectorProfile, IAssetDataCollectorProfile
        {
            IAssetData IAssetDataCollectorProfile.Collect(IAssetProvider assetProvider, IAssetManagementConfiguration configuration, CancellationTokenSource cancellationTokenSource)
            {
                return new AssetData().AddValue("Custom", "collected");
            }
        }

        [Fact]
        public void CustomProfileTypeReturnsTheDataItCollected()
        {
            // The typename attribute holds the assembly-qualified name, so the loader creates a
            // FixedDataProfile; the "Custom" value in the result proves it did.
            IAssetDataCollectorProfile profile = CollectorProfileLoader.LoadFromXml<AssetDataCollectorProfile.AssetDataCollectorProfile>(
                "<AssetDataCollectorProfile name=\"Custom\" version=\"1.0\" typename=\"" + typeof(FixedDataProfile).AssemblyQualifiedName + "\" />");

            var data = profile.Collect(new Asset.Asset(new SnmpAssetAddress(IPAddress.Loopback, agent.Port, "public")), DiscoveryTests.Configuration(agent.Port));

            Assert.Equal("collected", data["Custom"]);
        }

        [Fact]
        public void AssignToKeepsAValueAlreadyNamedAsAssigned()
        {
            // The named group Make with qualifier Asset forms the name Asset.Make, the same name
            // the processor assigns to; the pattern takes the first run of non-spaces before
            // whitespace.
            IAssetDataProcessor assign = new AssignTo
            {
                name = "Asset.Make",
                Item = new Capture { source = "Asset.DeviceDescription", qualifier = "Asset", Pattern = new[] { @"^(?<Make>\S+)\s" } }
            };

            // The description's first word is the captured value; no asset is passed, and the
            // third argument is empty data.
            var data = assign.Process(null, new AssetData().AddValue("Asset.DeviceDescription", "HP LaserJet 400 M401"), AssetData.Empty);

            Assert.Equal("HP", data["Asset.Make"]);
        }

        [Fact]
        public void EvaluateGivesTheValueOfHexAndUnicodeLiterals()
        {
            IVariableProperty data = new AssetData();
            // The x suffix reads two hex digits per character (41 and 42 give "AB"), while the u
            // suffix reads four per character (0041 and 0042).
            Assert.Equal("AB", ExpressionEvaluator.Evaluate("'4142'x", data, new ExpressionParser(), new ExtendedTokeniser()));
            Assert.Equal("AB", ExpressionEvaluator.Evaluate("'00410042'u", data, new ExpressionParser(), new ExtendedTokeniser()));
        }

        [Fact]
        public void EvaluateReadsADecimalPointInACommaCulture()
        {
            // Culture is per thread, so the previous value is saved and put back in finally for
            // any later code on this thread.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                IVariableProperty data = new AssetData().AddValue("LifeCount", 10);
                // de-DE writes decimals with a comma, so "1.5" must still be read with a point: 10
                // × 1.5 = 15.
                Assert.Equal(15d, System.Convert.ToDouble(ExpressionEvaluator.Evaluate("LifeCount * 1.5", data, new ExpressionParser(), new ExtendedTokeniser())));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
