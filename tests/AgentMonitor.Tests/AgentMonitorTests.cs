/*
 * Exercises the monitor's status poller (MPSServiceAgent) and its service controller wrapper
 * (MPSService) against FakeMonitorService, which stands in for both the service control calls and
 * the agent's status channel. Each scenario sets the fake's service status, start or stop errors
 * and kill result, then runs one or more operations. It then compares the ordered names the fake
 * appended to Calls, so the assertions fix the exact sequence of start, stop, kill, warning and
 * error steps. In the second test a new fake is created before each scenario, so every checked
 * list starts empty.
 */
using System;
using System.ServiceProcess;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Models;
using Xunit;

namespace AgentMonitor.Tests
{
    public class AgentMonitorTests
    {
        [Fact]
        public void StatusPollingReadsTheAgentStatusAndAppliesAnUpdate()
        {
            // The status window's view-model (MainViewModel) shows what this poller reads; the
            // view-model itself needs WPF (ListCollectionView), which Mono lacks.
            var status = new AgentStatus { AgentName = "Acme", CanManualUpdate = true };
            var monitor = new FakeMonitorService { GetStatus = () => status };
            // The fake's channel reports CommunicationState.Opened, which the agent exposes as the
            // "Open" status checked below.
            using (var agent = new MPSServiceAgent(monitor))
            {
                int changes = 0;
                // Counts every AgentStatusChanged raised; the total is checked after the two polls
                // and the apply between them.
                agent.AgentStatusChanged += (sender, e) => changes++;
                agent.UpdateAgentStatus();
                Assert.Same(status, agent.AgentStatus);
                Assert.Equal("Open", agent.CommunicationStatus);
                Assert.True(agent.IsHealthy);

                agent.ApplyAgentUpdate();
                Assert.True(agent.UpdateApplied);
                Assert.Contains("apply", monitor.Calls);

                // GetStatus is read on each poll through the channel, so replacing it here makes
                // the next poll throw without rebuilding the agent.
                monitor.GetStatus = () => throw new System.TimeoutException("pipe timed out");
                agent.UpdateAgentStatus();
                // A failed poll shows Faulted with the exception's message and clears both
                // IsHealthy and the earlier UpdateApplied.
                Assert.Equal(new object[] { "Faulted", "pipe timed out", false, false }, new object[] { agent.CommunicationStatus, agent.ErrorMessage, agent.IsHealthy, agent.UpdateApplied });
                Assert.Equal(2, changes);
            }
        }

        [Fact]
        public void CheckStartsAStoppedServiceAndRestartsAnUnhealthyOne()
        {
            // Stopped: one start attempt, reported as an error when it fails.
            var monitor = new FakeMonitorService { Status = ServiceControllerStatus.Stopped, StartError = new ApplicationException("timeout") };
            using (var service = new MPSService(monitor))
            {
                service.UpdateMPSServiceStatus();
                Assert.Equal(ServiceControllerStatus.Stopped, service.ServiceStatus);
                // StartError makes the single start attempt throw; the recorded "error" comes from
                // MarkForceStartError, and no kill follows for a stopped service.
                service.TryStartMPSService(false, "diag", "source");
            }
            Assert.Equal(new[] { "start", "error" }, monitor.Calls);

            // Start pending and stuck: the process is killed and started again.
            monitor = new FakeMonitorService { Status = ServiceControllerStatus.StartPending, StartError = new ApplicationException("timeout") };
            using (var service = new MPSService(monitor))
            {
                // With StartPending and the first argument true, the first start throws, then come
                // a warning mark, a kill and a second start, which throws too and ends in an error
                // mark.
                service.TryStartMPSService(true, "diag", "source");
            }
            Assert.Equal(new[] { "start", "warning", "kill", "start", "error" }, monitor.Calls);

            // Running but the agent does not answer: unhealthy, so the service is force restarted;
            // a stop that times out kills the process first.
            monitor = new FakeMonitorService { GetStatus = () => throw new System.TimeoutException(), StopError = new ApplicationException("timeout") };
            using (var agent = new MPSServiceAgent(monitor))
            using (var service = new MPSService(monitor))
            {
                agent.UpdateAgentStatus();
                Assert.False(agent.IsHealthy);
                // ForceRestartMPSService writes the warning first; the stop throws, the kill
                // succeeds and a fresh start follows.
                service.ForceRestartMPSService("diag", "source");
            }
            Assert.Equal(new[] { "warning", "stop", "kill", "start" }, monitor.Calls);

            // A process that cannot be killed is not started again.
            monitor = new FakeMonitorService { StopError = new ApplicationException("timeout"), KillSucceeds = false };
            using (var service = new MPSService(monitor))
            {
                // With KillSucceeds false, the failed kill is followed by an error mark instead of
                // a start.
                service.ForceRestartMPSService("diag", "source");
            }
            Assert.Equal(new[] { "warning", "stop", "kill", "error" }, monitor.Calls);
        }

        [Fact]
        public void RestartServiceGivesTheExitCodeOfTheRestart()
        {
            var monitor = new FakeMonitorService();
            using (var service = new MPSService(monitor))
            {
                // Gives 0 when stop and start both return; an exception from the stop turns the
                // result into -1 with no start attempted, as the call list shows.
                Assert.Equal(0, service.RestartMPSService());
                monitor.StopError = new InvalidOperationException("access denied");
                Assert.Equal(-1, service.RestartMPSService());
            }
            // The fake reports IsUserAnAdmin as true, and no "elevate" entry appears in the list.
            Assert.Equal(new[] { "stop", "start", "stop" }, monitor.Calls);
        }
    }
}
