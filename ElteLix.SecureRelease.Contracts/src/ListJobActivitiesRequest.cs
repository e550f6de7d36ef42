namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents a message arriving from the Gateway Listener requesting the job activities that
    /// occurred for a particular job.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class ListJobActivitiesRequest : BaseOperationRequestDataContract
    {
        /// <summary>
        /// Initializes a new instance of the ListJobActivitiesRequest class.
        /// </summary>
        public ListJobActivitiesRequest()
        {
        }
    }
}
