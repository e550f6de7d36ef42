/*
 * Exercises the plug-in base class and the job-operation forwarder. A small plug-in overrides only
 * ReleaseJob and records each identifier it releases. The base class spreads a multi-job release
 * over that method and refuses an operation the plug-in does not override.
 * DefaultPluginManagerJobOperations passes a release to whichever target is set and throws while
 * none is set.
 */
using System;
using System.Collections.Generic;
using ElteLix.SecureRelease.Contracts;
using Xunit;

namespace ElteLix.SecureRelease.Contracts.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Overrides only ReleaseJob, so every other operation falls through to the base class
        /// behaviour.
        /// </summary>
        private class ReleasingPlugin : BaseSecureReleasePlugin
        {
            public readonly List<Guid> Released = new List<Guid>();

            public ReleasingPlugin()
                : base(new PluginInformation("Test", new Version(1, 0), Constants.InterfaceVersion46), JobSource.Native)
            {
            }

            public override ReleaseJobResponse ReleaseJob(ReleaseJobRequest request)
            {
                this.Released.Add(request.JobInformation.Identifier);
                return new ReleaseJobResponse();
            }
        }

        [Fact]
        public void Plugin_ReleasesEachJobAndRefusesWhatItDoesNotImplement()
        {
            var plugin = new ReleasingPlugin();
            var jobs = new List<JobInformation> { new JobInformation(Guid.NewGuid(), "a"), new JobInformation(Guid.NewGuid(), "b") };

            // One ReleaseJobs call with two jobs must reach ReleaseJob once per job, in list
            // order.
            plugin.ReleaseJobs(new ReleaseJobsRequest(jobs, new DeviceInformation(1)));

            Assert.Equal(new[] { jobs[0].Identifier, jobs[1].Identifier }, plugin.Released);
            Assert.Equal(new[] { JobSource.Native }, plugin.PluginInformation.JobSources[JobOperation.Release]);
            // DeleteJob is not overridden, so the base class throws NotImplementedException.
            Assert.Throws<NotImplementedException>(() => plugin.DeleteJob(new DeleteJobRequest(jobs[0])));
        }

        [Fact]
        public void PluginManagerJobOperations_ForwardToTheCurrentTarget()
        {
            var plugin = new ReleasingPlugin();
            var job = new JobInformation(Guid.NewGuid(), "a");
            // Built with null, the forwarder has no target, so a release fails with
            // InvalidOperationException until PluginManagerJobOperations is set.
            var operations = new DefaultPluginManagerJobOperations(null);

            var error = Assert.Throws<InvalidOperationException>(() => operations.ReleaseJob(new ReleaseJobRequest(job, null)));
            Assert.Contains("PluginManagerJobOperation cannot be empty", error.Message);

            // Once the target is a PluginManager, the next release goes through it to the plug-in.
            operations.PluginManagerJobOperations = new PluginManager(plugin);
            operations.ReleaseJob(new ReleaseJobRequest(job, null));

            Assert.Equal(new[] { job.Identifier }, plugin.Released);
        }

        /// <summary>The host's side: hands the job operations to one plug-in.</summary>
        private class PluginManager : DefaultPluginManagerJobOperations
        {
            private readonly ISecureReleasePlugin plugin;

            /// <summary>
            /// Passes null to the base because this class answers ReleaseJob itself instead of
            /// forwarding to another target.
            /// </summary>
            public PluginManager(ISecureReleasePlugin plugin) : base(null)
            {
                this.plugin = plugin;
            }

            public override ReleaseJobResponse ReleaseJob(ReleaseJobRequest request)
            {
                return this.plugin.ReleaseJob(request);
            }
        }
    }
}
