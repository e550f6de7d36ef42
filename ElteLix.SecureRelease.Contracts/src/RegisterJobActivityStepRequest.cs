namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Diagnostics;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents a request for the JobRepository to track a new activity.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class RegisterJobActivityStepRequest : BaseOperationRequestDataContract
    {
        private JobActivityStep _beforeStep;
        private JobActivityStep _afterStep;

        /// <summary>
        /// Initializes a new instance of the RegisterJobActivityStepRequest class.
        /// </summary>
        /// <param name="activity">The activity to update the step in.</param>
        /// <param name="step">The step to update.</param>
        public RegisterJobActivityStepRequest(string activity, JobActivityStep step)
        {
            // There is no parameterless constructor, so code callers must supply both values.
            // Neither is checked for null.
            Activity = activity;
            Step = step;
        }

        /// <summary>
        /// Gets or sets the activity to update the step for.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Activity { get; set; }

        /// <summary>
        /// Gets or sets the step to update.
        /// </summary>
        [DataMember(IsRequired = true)]
        public JobActivityStep Step { get; set; }

        /// <summary>
        /// Gets or sets a step that the new step should be occur before in the job activity processing.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public JobActivityStep BeforeStep
        {
            get
            {
                return _beforeStep;
            }

            set
            {
                // BeforeStep and AfterStep are mutually exclusive: setting one to a non-null value
                // clears the other, and setting null leaves the other alone. Members deserialize
                // in alphabetical order, AfterStep then BeforeStep, so if both arrive BeforeStep
                // is kept.
                _beforeStep = value;

                // Can only specify one.
                if ((_beforeStep != null) && (_afterStep != null))
                {
                    _afterStep = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets a step that the new step should be occur after in the job activity processing.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public JobActivityStep AfterStep
        {
            get
            {
                return _afterStep;
            }

            set
            {
                // Last set wins: assigning AfterStep after BeforeStep clears BeforeStep.
                _afterStep = value;

                // Can only specify one.
                if ((_beforeStep != null) && (_afterStep != null))
                {
                    _beforeStep = null;
                }
            }
        }
    }
}
