namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    using System;
    using System.Linq;

    /// <summary>
    /// Contains simple information required for purging a job from a success or failed status.
    /// </summary>
    public class PurgeJobInfo
    {
        /// <summary>
        /// None of these is validated. They default to Guid.Empty, null and the zero value of
        /// JobSource.
        /// </summary>
        public Guid Identifier { get; set; }

        /// <summary>
        /// The original owner of the job.
        /// </summary>
        public string Owner { get; set; }

        public JobSource Source { get; set; }
    }
}
