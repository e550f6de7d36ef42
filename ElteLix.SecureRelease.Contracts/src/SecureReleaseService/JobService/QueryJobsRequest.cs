using System;
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    /// <summary>
    /// Use this class as a query request to retrieve the jobs meeting the specified criteria.
    /// </summary>
    public class QueryJobsRequest
    {
        /// <summary>
        /// Not set anywhere here, so it starts at the zero value of JobStates.
        /// </summary>
        public JobStates InState { get; set; }
        
        /// <summary>
        /// Defaults to false and will exclude all jobs that have expired by using the ExpiryTimeUtc of the JobInformation object.
        /// </summary>
        public bool IncludeExpiredJobs { get; set; }

        /// <summary>
        /// Defaults to null which does not apply this criteria, otherwise specify the jobs which occurred submitted after this date.
        /// </summary>
        public DateTime? SubmittedAfter { get; set; }

        /// <summary>
        /// An additional entity framework string to append to the main query's where clause.
        /// </summary>
        public string AdditionalQuery { get; set; }
    }
}
