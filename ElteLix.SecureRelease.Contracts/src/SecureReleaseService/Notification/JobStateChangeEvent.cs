namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.Notification
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using Communications.Contracts;

    /// <summary>
    /// Use this class to alert listeners when a particular state change occurs. This information is sent in two ways; when a job is initially sent to the server, and intermediate state changes.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class JobStateChangeEvent : BaseContract
    {
        /// <summary>
        /// Reads jobInformation.Identifier, so a null argument throws NullReferenceException.
        /// OldState, NewState, StateAdded and StateRemoved start at the zero value of JobStates.
        /// </summary>
        public JobStateChangeEvent(JobInformation jobInformation)
        {
            JobInformation = jobInformation;
            Identifier = jobInformation.Identifier;
        }

        /// <summary>
        /// Shallow copy: JobInformation is shared by reference with the source event. A null
        /// argument throws NullReferenceException.
        /// </summary>
        public JobStateChangeEvent(JobStateChangeEvent jobStateChangeEvent)
        {
            Identifier = jobStateChangeEvent.Identifier;
            JobInformation = jobStateChangeEvent.JobInformation;
            OldState = jobStateChangeEvent.OldState;
            NewState = jobStateChangeEvent.NewState;
            StateAdded = jobStateChangeEvent.StateAdded;
            StateRemoved = jobStateChangeEvent.StateRemoved;
        }
 
        /// <summary>
        /// Members with no Order are required, so every payload must carry the identifier and all
        /// four state fields.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Guid Identifier { get; set; }

        [DataMember(IsRequired = true)]
        public JobStates OldState { get; set; }

        [DataMember(IsRequired = true)]
        public JobStates NewState { get; set; }

        [DataMember(IsRequired = true)]
        public JobStates StateAdded { get; set; }

        [DataMember(IsRequired = true)]
        public JobStates StateRemoved { get; set; }

        /// <summary>
        /// Only specify this job information if the state change has a StateAdded of JobStates.NewJob.
        /// </summary>
        [DataMember(IsRequired = false, Order = 2)]
        public JobInformation JobInformation { get; set; }
    }
}
