namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Runtime.Serialization;
    using System.Text;
    using Communications.Contracts;

    /// <summary>
    /// Represents the information associated with a single job activity.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public abstract class JobActivityBase : BaseDataContract
    {
        /// <summary>
        /// Both times are optional, and a null value is omitted from the wire. Every assignment
        /// goes through the setters below, including data-contract deserialization.
        /// </summary>
        private DateTime? startedUtc;
        private DateTime? finishedUtc;

        /// <summary>
        /// Initializes a new instance of the JobActivityBase class
        /// </summary>
        protected JobActivityBase()
        {
            // Every derived activity starts as contract version 1.0.
            ContractVersion = Constants.InterfaceVersion10;
        }

        /// <summary>
        /// Returns a summary string representation of the current instance.
        /// </summary>
        /// <returns>A string containing the name, activity state and (if available) message.</returns>
        public override string ToString()
        {
            // A null Started or Finished prints as nothing, for example "Started ,Finished ,".
            // Items are separated by commas, and the line ends with a space.
            var sb = new StringBuilder();
            sb.AppendFormat("Name {0},", Name);
            sb.AppendFormat("State {0},", State);
            sb.AppendFormat("Started {0},", Started);
            sb.AppendFormat("Finished {0},", Finished);
            sb.AppendFormat("Message {0} ", Message);
            return sb.ToString();
        }

        /// <summary>
        /// Clones the JobActivity instance.
        /// </summary>
        /// <typeparam name="T">The type of JobActivity being cloned.</typeparam>
        /// <param name="obj">The JobActivity to be cloned.</param>
        /// <returns>A cloned copy of the instance specified in obj.</returns>
        protected T DeepClone<T>(T obj) where T : JobActivityBase
        {
            // This copies the five base members onto an instance the caller has already created
            // and returns that same instance. The times pass through the setters again, so they
            // are validated again.
            obj.Name = Name;
            obj.State = State;
            obj.Started = Started;
            obj.Finished = Finished;
            obj.Message = Message;
            return obj;
        }

        /// <summary>
        /// Gets or sets the name of the activity.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the current state of the activity.
        /// </summary>
        [DataMember(IsRequired = true)]
        public virtual JobActivityState State { get; set; }

        /// <summary>
        /// Gets or sets the time (in Utc) when the activity was started.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public DateTime? Started
        {
            get
            {
                return startedUtc;
            }

            set
            {
                // Every assigned time, including one set by deserialization, passes through
                // ValidateDateTimeIsUtc.
                startedUtc = ArgumentValidator.ValidateDateTimeIsUtc(value);
            }
        }

        /// <summary>
        /// Gets or sets the time (in Utc) when the activity was finished.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public DateTime? Finished
        {
            get
            {
                return finishedUtc;
            }

            set
            {
                // The same check applies to Finished as to Started.
                finishedUtc = ArgumentValidator.ValidateDateTimeIsUtc(value);
            }
        }

        /// <summary>
        /// Gets or sets the message providing more information about the activity (e.g. if an error has occurred).
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
