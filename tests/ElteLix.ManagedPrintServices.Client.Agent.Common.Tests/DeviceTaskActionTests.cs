/*
 * Runs a discovery task action over a two-address loopback range and checks that the subscriber of
 * the execution, named after the action, raises started and then completed. The SNMP settings are
 * cut down (no retries, short timeout, no collection after discovery) so the scan ends quickly.
 * The error event also releases the wait, so a failing run ends the wait early and the published
 * list then lacks "completed".
 */
using System.Collections.Generic;
using System.Threading;
using ElteLix.AssetManagement.Eventing;
using ElteLix.AssetManagement.Library.Eventing;
using ElteLix.ManagedPrintServices.Client.Agent.Common.TaskActions;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using Xunit;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Tests
{
    [Collection("agent")]
    public class DeviceTaskActionTests
    {
        [Fact]
        public void DiscoveryPublishesItsOperationEventsToTheSubscriberOfItsName()
        {
            var configuration = new DiscoveryConfiguration { ScanRanges = new[] { "127.0.0.1-127.0.0.2" } };
            // With collection after discovery turned off, only the discovery operation runs and
            // raises events.
            configuration.Settings.RunCollectionAfterDiscovery = false;
            configuration.Settings.Snmp.DefaultPort = 9;
            configuration.Settings.Snmp.RequestTimeout = 300;
            // With zero retries and a 300 ms timeout, each unanswered address gives up quickly.
            configuration.Settings.Snmp.RequestRetries = 0;
            var published = new List<string>();

            using (var completed = new ManualResetEventSlim())
            using (var execution = new TaskActionExecution<AssetCollectedEventSubscriber, DeviceDiscoveryTaskAction>("Discovery"))
            {
                execution.Subscriber.OperationStarted += (sender, e) => published.Add("started");
                execution.Subscriber.OperationCompleted += (sender, e) => { published.Add("completed"); completed.Set(); };
                execution.Subscriber.OperationError += (sender, e) => completed.Set();

                // The result arrives only through the subscriber events, which is why the test
                // waits on the handle.
                execution.Execute(configuration, new CancellationTokenSource());

                // Bounded at 20 seconds so a run that never finishes fails instead of hanging.
                Assert.True(completed.Wait(20000));
                Assert.Equal(new[] { "started", "completed" }, published);
            }
        }
    }
}
