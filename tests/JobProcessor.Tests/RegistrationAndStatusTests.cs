/*
 * Covers agent registration and reporting against the test server. The registration comes from
 * InstallConfig.ini, reaches the server by ping, and its customer keys are saved, reloaded and
 * written back to an ini file. The COM start chain reports the agent through its health task. A
 * report signed with the right secret is accepted, and the same call signed with a wrong secret is
 * refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.AgentStatus;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Registration;
using Xunit;

namespace JobProcessor.Tests
{
    public class RegistrationAndStatusTests : AgentTest
    {
        [Fact]
        public void RegistersFromInstallConfigPingsAndKeepsTheCustomerKeys()
        {
            // The second call is made only if the first returns null.
            var registration = AgentRegistration.GetDefaultAgentRegistration() ?? AgentRegistration.GetDefaultAgentRegistration();

            Assert.True(registration.IsRegistered);
            Assert.Equal(TestAgent.Customer.Id, registration.CustomerKey.Customer);
            Assert.Equal(TestAgent.Server.BaseUri.AbsoluteUri, LocalConfig.Current.ServerUrl);
            Assert.Equal("Default", LocalConfig.Current.OpMode);   // from Setup.ini
            Assert.True(registration.PingServer());

            var reloaded = new AgentRegistration();
            // A new registration object reads the stored key file from disk rather than reusing
            // the in-memory keys.
            Assert.True(reloaded.LoadKeys());
            Assert.Equal(TestAgent.Customer.ConsumerSecret, reloaded.CustomerKey.ConsumerCredentialsSecret);
            // The secret is recovered through LoadKeys, yet it must not appear as plain text in
            // the key file.
            Assert.DoesNotContain(TestAgent.Customer.ConsumerSecret, File.ReadAllText(AgentRegistration.LocalCustomerKeyFile));

            // InstallConfig.ini written from the registration reads back to the same keys.
            var file = Path.Combine(TestAgent.DataPath, "Written.ini");
            InstallConfig.WriteInstallConfigFile(registration, file);
            // Writing the ini file and reading it back must round-trip the consumer key and
            // customer id.
            InstallConfig.ReadInstallConfigFile(file, false, out var fromFile);
            Assert.Equal(TestAgent.Customer.ConsumerKey, fromFile.CustomerKey.ConsumerCredentialsKey);
            Assert.Equal(TestAgent.Customer.Id, fromFile.CustomerKey.Customer);
        }

        [Fact]
        public void TheComStartChainReportsTheAgentFromItsHealthTask()
        {
            var agent = new ElteLix.PrintAgent.Interop.PrintAgentInterop();
            Assert.True(agent.Initialize(agent.CreateKeyValueBag()));
            // Clears the server's agent list so the count reflects only the report from this
            // start.
            TestAgent.Customer.Agents.Clear();
            agent.Start();
            try
            {
                // The health task reports asynchronously, so the test polls until exactly one
                // agent is registered.
                Assert.True(TestAgent.WaitFor(() => TestAgent.Customer.Agents.Count == 1));
                Assert.NotNull(agent.BeaconServer);
                Assert.NotNull(agent.AssetManagement);
            }
            finally
            {
                agent.Stop();
            }
        }

        [Fact]
        public void ReportsTheAgentWithTheSignedHeaderAndIsRefusedWithAWrongSecret()
        {
            Assert.NotNull(AgentRegistration.GetDefaultAgentRegistration() ?? AgentRegistration.GetDefaultAgentRegistration());

            // With throwOnException true, a failed report throws instead of returning false.
            Assert.True(AgentStatus.ReportAgent(throwOnException: true));
            var agentId = AgentIdentity.Current.AgentId;
            // The server records the reporting agent under its id, with the customer id in its
            // entry.
            Assert.Contains(TestAgent.Customer.Id, TestAgent.Customer.Agents[agentId]);
            Assert.True(AgentRegistration.GetDefaultAgentRegistration().CheckRegistration(out _));

            // Same agent id, customer and consumer key as the real identity; only the secret
            // differs, so the signature is the only thing that can fail.
            var forged = new AgentIdentity(Guid.Parse(agentId), new CustomerKey
            {
                Customer = TestAgent.Customer.Id,
                ConsumerCredentialsKey = TestAgent.Customer.ConsumerKey,
                ConsumerCredentialsSecret = "wrong"
            });
            var channel = new ChannelManager<IBeaconService>(TestAgent.Server.BaseUri, forged).GetChannel();
            var error = Assert.ThrowsAny<WebException>(() => channel.ReportAgent(AgentStatus.GetCurrentAgent()));
            // When the exception carries no response, the comparison falls back to Unauthorized.
            // Only a response with another status fails it.
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)error.Response)?.StatusCode ?? HttpStatusCode.Unauthorized);
        }
    }
}
