/*
 * Calls Messenger's static SNMP operations directly against the fixture agent. The operations
 * covered are community Get and GetNext, v3 engine discovery followed by an encrypted Get, a v3
 * Get with a wrong password, a Walk over a subtree, and GetTable over two columns. The expected
 * strings are the values the agent fixture serves.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ElteLix.AssetManagement.Library.Snmp;
using Lextm.SharpSnmpLib;
using Xunit;

namespace ElteLix.AssetManagement.Tests
{
    [Collection("snmpd")]
    public class MessengerTests
    {
        private readonly SnmpAgentFixture agent;

        public MessengerTests(SnmpAgentFixture agent)
        {
            this.agent = agent;
        }

        /// <summary>
        /// Defaults to SHA authentication and AES privacy for the fixture's v3 user, with
        /// parameters so a test can swap the algorithms or supply a wrong authentication password.
        /// </summary>
        private static ISnmpProtocolConfiguration V3(string authentication = "SHA", string privacy = "AES", string authPassword = SnmpAgentFixture.V3AuthPassword)
            => new SnmpProtocolConfiguration(new V3SnmpProtocolConfiguration("v3", "", SnmpAgentFixture.V3User, authentication, authPassword, privacy, SnmpAgentFixture.V3PrivacyPassword));

        [Fact]
        public void GetAndGetNextWithCommunity()
        {
            var sysName = new List<Variable> { new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.5.0")) };
            var got = Messenger.Get(VersionCode.V1, agent.EndPoint, new OctetString("public"), sysName, 2000, 2, null);
            Assert.Equal("testprinter", got.Single().Data.ToString());

            // GetNext on an OID without an instance suffix returns the first object after it, here
            // the .0 instance beneath that same OID.
            var next = Messenger.GetNext(VersionCode.V1, agent.EndPoint, new OctetString("public"), new List<Variable> { new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.4")) }, 2000, 2, null);
            Assert.Equal(new ObjectIdentifier("1.3.6.1.2.1.1.4.0"), next.Single().Id);
            Assert.Equal("admin@example.test", next.Single().Data.ToString());
        }

        [Fact]
        public void GetWithV3DiscoversTheEngineAndDecrypts()
        {
            // A non-empty engine ID in the discovery report shows the v3 exchange worked, and that
            // report is then passed to Get.
            var report = Messenger.Discover(agent.EndPoint, 2000, V3());
            Assert.NotEqual(OctetString.Empty, report.Parameters.EngineId);

            var got = Messenger.Get(agent.EndPoint, report, V3(), new List<Variable> { new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.6.0")) }, 2000, 2, null);
            Assert.Equal("Test Lab", got.Single().Data.ToString());
        }

        [Fact]
        public void V3WithAWrongPasswordGivesNoData()
        {
            // No report is passed, and a wrong authentication password is expected to yield an
            // empty result rather than an exception; a single retry keeps the failure short.
            var got = Messenger.Get(agent.EndPoint, null, V3(authPassword: "wrongpass123"), new List<Variable> { new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.6.0")) }, 2000, 1, null);
            Assert.Empty(got);
        }

        [Fact]
        public void WalkAndTableStayInsideTheirSubtree()
        {
            // Walk takes the community as a plain string. Requiring every result to start with the
            // subtree prefix plus a dot shows the walk stops at the end of the subtree.
            var system = Messenger.Walk(agent.EndPoint, new ObjectIdentifier("1.3.6.1.2.1.1"), new CancellationTokenSource(), "public", 2000).ToList();
            Assert.Contains(system, v => v.Id == new ObjectIdentifier("1.3.6.1.2.1.1.5.0"));
            Assert.All(system, v => Assert.StartsWith("1.3.6.1.2.1.1.", v.Id.ToString()));

            // ifTable: ifIndex and ifDescr columns; every row gives one value per column.
            var columns = new List<Variable> { new Variable(new ObjectIdentifier("1.3.6.1.2.1.2.2.1.1")), new Variable(new ObjectIdentifier("1.3.6.1.2.1.2.2.1.2")) };
            var table = Messenger.GetTable(agent.EndPoint, V3(), new ObjectIdentifier("1.3.6.1.2.1.2.2"), columns, 2000, 2, null);
            Assert.NotEmpty(table);
            // Equal counts under the two column prefixes mean each row returned a value for both
            // columns.
            Assert.Equal(table.Count(v => v.Id.ToString().StartsWith("1.3.6.1.2.1.2.2.1.1.")), table.Count(v => v.Id.ToString().StartsWith("1.3.6.1.2.1.2.2.1.2.")));
            Assert.Contains(table, v => v.Data.ToString() == "lo");
        }
    }
}
