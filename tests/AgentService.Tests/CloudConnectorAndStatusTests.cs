/*
 * Checks a running agent, shared through the "agent" collection fixture, from two sides: a cloud
 * connector session that the test calls remote methods on, and an AgentStatusService built over
 * the fixture's service. The connector test waits for the agent's session, checks Ping, and then
 * follows on-demand scans through the operation updates that the test server records. The status
 * tests read the agent's name, schedules and rules version. They also upload discovery and SNMPv3
 * settings and read them back, first from the server's files and then after a refresh. The last
 * test offers an update and applies it. All three tests act on the same fixture, so what one
 * changes on the server or in the agent is still there for the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using ElteLix.ManagedPrintServices.Server;
using Xunit;
using Tasks = ElteLix.ManagedPrintServices.Client.Agent.Contracts.Tasks;

namespace ElteLix.ManagedPrintServices.Client.Agent.Tests
{
    /// <summary>
    /// Tests in the "agent" collection run one after another and receive the same AgentFixture
    /// instance.
    /// </summary>
    [Collection("agent")]
    public class CloudConnectorAndStatusTests
    {
        private readonly AgentFixture agent;

        public CloudConnectorAndStatusTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void CloudConnector_AnswersPingAndReportsAnOnDemandScan()
        {
            // The stand-in accepted the session only after checking the RSA signature with the customer's public key.
            var session = this.agent.CloudConnector.WaitForSession(this.agent.Server.CustomerId + "#device-scout-group#" + this.agent.Service.Registration.AgentGuid, TimeSpan.FromSeconds(30));
            // The session was looked up by a key made of the customer id, the literal
            // "#device-scout-group#" and the agent's registration GUID, with a wait of up to 30
            // seconds. The test treats null as meaning no such session arrived.
            Assert.NotNull(session);
            Assert.Equal("DeviceScout", session.ClientInfo["ClientType"]);

            // The reply does not echo the "hi" argument; it must be "Hello from " followed by this
            // machine's name.
            Assert.Equal("Hello from " + Environment.MachineName, session.Invoke("Ping", new Dictionary<string, object> { { "message", "hi" } }, TimeSpan.FromSeconds(30)).Result);

            // A fresh GUID lets this scan's updates be picked out of the server's update list,
            // which also holds updates from other operations.
            var operation = Guid.NewGuid();
            var scan = session.Invoke("ScanDevices", new Dictionary<string, object> { { "deviceScanRequest", new Dictionary<string, object> { { "OperationId", operation }, { "ScanRanges", new[] { "127.0.0.1" } } } } }, TimeSpan.FromSeconds(30));
            // A null Error only means the call was accepted; the scan itself is followed through
            // the updates the server receives.
            Assert.Null(scan.Error);
            // ToList takes a fresh snapshot on each poll because the server's list keeps growing
            // while the agent reports.
            Assert.True(AgentFixture.WaitFor(() => this.agent.Server.OperationUpdates.ToList().Any(u => u.OperationGuid == operation && u.Status == "Completed"), 60));
            var updates = this.agent.Server.OperationUpdates.ToList().Where(u => u.OperationGuid == operation).ToList();
            // Every update for this operation must be of type device-scan, and at least one
            // InProgress update must carry the scanning message.
            Assert.All(updates, u => Assert.Equal("device-scan", u.OperationType));
            Assert.Contains(updates, u => u.Status == "InProgress" && u.ProgressMessage == "Scanning for Print Devices");

            // A range the agent cannot read ends the operation with a failed status update.
            var failed = Guid.NewGuid();
            // The unreadable range is still accepted without an Error on the call; the failure
            // shows up only later, as an "Error" status update.
            Assert.Null(session.Invoke("ScanDevices", new Dictionary<string, object> { { "deviceScanRequest", new Dictionary<string, object> { { "OperationId", failed }, { "ScanRanges", new[] { "bogus-range" } } } } }, TimeSpan.FromSeconds(30)).Error);
            Assert.True(AgentFixture.WaitFor(() => this.agent.Server.OperationUpdates.ToList().Any(u => u.OperationGuid == failed && u.Status == "Error"), 60));
        }

        [Fact]
        public void StatusService_ServesTheAgentStatusAndConfiguration()
        {
            // The status service wraps the fixture's running service, so it reports the live
            // agent's state.
            var status = new AgentStatusService(this.agent.Service);

            var agentStatus = status.GetAgentStatus();
            // The agent name reported is the server's customer name.
            Assert.Equal(this.agent.Server.CustomerName, agentStatus.AgentName);
            Assert.Contains("ExternalConfigurationPolling", agentStatus.TaskSchedules.Keys);
            Assert.Equal(this.agent.Service.AgentRulesVersion.ToString(), agentStatus.AgentInfo.AgentRulesVersion);
            // The schedule key is "ExternalConfigurationPolling", yet the lookup here, which
            // starts with a lower-case letter, still finds a next run time no earlier than a
            // second ago.
            Assert.True(status.GetNextScheduleTime("externalConfigurationPolling") > DateTime.Now.AddSeconds(-1));
            // For an unknown task the lookup returns DateTime.MinValue rather than throwing.
            Assert.Equal(DateTime.MinValue, status.GetNextScheduleTime("NoSuchTask"));

            // The uploaded settings go to the server (SNMPv3 passwords RSA-encrypted on the way), which
            // hands them back with the next configuration refresh.
            var discovery = new DiscoveryConfiguration { ScanRanges = new[] { "127.0.0.10-127.0.0.20" } };
            // The GUID "v3-upload" is what picks this configuration out again after the refresh.
            var v3 = new SnmpV3Configuration { ConfigurationGuid = "v3-upload", ConfigurationName = "uploaded", Username = "snmpuser", AuthenticationProtocol = "SHA", AuthenticationPassword = "authpass123" };
            status.UploadDiscoveryConfiguration(discovery, new[] { v3 });
            // Load deserializes the files the server wrote. The tasks file must carry the uploaded
            // scan ranges unchanged.
            Assert.Equal(discovery.ScanRanges, MpsServerStub.Load<Tasks.Tasks>(this.agent.Server.TasksFile).Discovery.Configuration.ScanRanges);
            // The server's SNMP file holds the password as it was typed, so any encryption applied
            // on the way has been undone before it was stored.
            Assert.Equal("authpass123", MpsServerStub.Load<SnmpV3Configurations>(this.agent.Server.SnmpConfigurationsFile).Configurations.Single().AuthenticationPassword);

            // RefreshConfiguration pulls the server's configuration back into the agent, and the
            // uploaded password comes back readable.
            status.RefreshConfiguration();
            Assert.Equal("authpass123", status.GetSnmpV3Configurations().Single(c => c.ConfigurationGuid == "v3-upload").AuthenticationPassword);
        }

        [Fact]
        public void StatusService_ShowsTheOfferedUpdateAndAppliesItOnRequest()
        {
            var status = new AgentStatusService(this.agent.Service);
            // The fixture makes the server advertise an update. Running the HealthReport handler
            // directly makes the agent check for it now, rather than when its schedule next runs.
            this.agent.OfferUpdate();
            TaskActionExecutionFactory.Handler("HealthReport").Execute(new UpdatesProcessing.UpdateProcessingConfiguration(null, true), null);
            Assert.True(AgentFixture.WaitFor(() => status.GetAgentStatus().IsUpdateAvailable));
            // "99.0" is the version the offered update carries.
            Assert.Equal("99.0", status.GetAgentStatus().LatestAgentVersion);

            string working = AgentConfiguration.Instance.Product.UpdatesWorkingPath;
            // The working folder is cleared first, so any AgentUpdater.txt found afterwards can
            // only come from this ApplyLatestUpdate call.
            if (Directory.Exists(working))
                Directory.Delete(working, true);
            status.ApplyLatestUpdate(1);

            // The manual update downloads (or reuses) the package and unpacks it for AgentUpdater.exe.
            Assert.True(AgentFixture.WaitFor(() => File.Exists(Path.Combine(working, "AgentUpdater.txt"))));
        }
    }
}
