namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents a response to a request to list all activities that have occurred against a job.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class ListJobActivitiesResponse : BaseOperationResponseDataContract
    {
        /// <summary>
        /// Initializes a new instance of the ListJobActivitiesResponse class.
        /// </summary>
        public ListJobActivitiesResponse()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ListJobActivitiesResponse class.
        /// </summary>
        /// <param name="jobActivities">The job activities.</param>
        public ListJobActivitiesResponse(IList<JobActivity> jobActivities)
        {
            // The list is exposed only as a sequence. Callers that need a count or indexing should
            // copy it rather than cast it back to a list.
            JobActivities = jobActivities;
        }

        /// <summary>
        /// Gets or sets the details of all job activities.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IEnumerable<JobActivity> JobActivities { get; set; }
    }
}
