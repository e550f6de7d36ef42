/*
 * Runs the client against JobServiceStandIn over net.tcp. It lists one owner's jobs, then releases
 * one and waits for the release-starting callback. It then deletes the other job and checks that
 * the owner's list comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ElteLix.SecureRelease.Contracts;
using ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService;
using Xunit;

namespace ElteLix.SecureRelease.Library.Tests
{
    public class JobServiceClientTests
    {
        [Fact]
        public void Client_ListsReleasesAndDeletesJobsOnTheJobService()
        {
            var service = new JobServiceStandIn();
            var first = new JobInformation(Guid.NewGuid(), "alice");
            var second = new JobInformation(Guid.NewGuid(), "alice");
            // A third job under another owner shows that listing filters by owner, so two of the
            // three jobs come back.
            service.Jobs.AddRange(new[] { first, second, new JobInformation(Guid.NewGuid(), "bob") });
            int port = service.Start();
            try
            {
                var server = new ServerInformation("print01", new ServerContactDetails(new NetworkEndpoint("127.0.0.1", port)));
                // Not disposed: under Mono the close of a duplex net.tcp session is never answered
                // by the service side and waits for the close timeout; Stop aborts it instead.
                IJobServiceClient client = new JobServiceConnector().ConnectToJobService(server);
                {
                    var started = new List<PrintJobReleaseStatusEventArgs>();
                    var signal = new ManualResetEvent(false);
                    // The callback can arrive on another thread, so the list is locked and the
                    // event lets the test wait for it.
                    client.PrintJobReleaseStarting += (s, e) => { lock (started) started.Add(e); signal.Set(); };

                    var listed = client.ListJobs(new ListJobsRequest(new List<string> { "alice" }));
                    Assert.Equal(2, listed.Jobs.Count);
                    Assert.Equal(Constants.InterfaceVersion46, client.InterfaceVersion);

                    client.ReleaseJob(new ReleaseJobRequest(first, new DeviceInformation(1)));
                    // Waits up to ten seconds for the service's OnReleaseStarting callback to
                    // reach the client event.
                    Assert.True(signal.WaitOne(10000));
                    Assert.Equal(first.Identifier, started[0].JobIdentifier);
                    // The service found and removed the job, so it reported success.
                    Assert.True(started[0].OperationSucceeded);

                    client.DeleteJob(new DeleteJobRequest(second));
                    // Release and delete both remove jobs on the service side, so no job remains
                    // for that owner.
                    Assert.Empty(client.ListJobs(new ListJobsRequest(new List<string> { "alice" })).Jobs);
                }
            }
            finally
            {
                // Runs even when an assert fails, so the host and its port are let go.
                service.Stop();
            }
        }
    }
}
