namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents a response from the JobRepository to a request to track an activity.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class RegisterJobActivityStepResponse : BaseOperationResponseDataContract
    {
        /// <summary>
        /// Initializes a new instance of the RegisterJobActivityStepResponse class.
        /// </summary>
        public RegisterJobActivityStepResponse()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RegisterJobActivityStepResponse class.
        /// </summary>
        /// <param name="jobActivity">The activity being updated.</param>
        public RegisterJobActivityStepResponse(JobActivity jobActivity)
        {
            // The activity is stored as given, and null is accepted. The parameterless constructor
            // leaves it null while Warnings is an empty list.
            JobActivity = jobActivity;
        }

        /// <summary>
        /// Gets or sets the activity that was updated.
        /// </summary>
        [DataMember(IsRequired = true)]
        public JobActivity JobActivity { get; set; }
    }
}
