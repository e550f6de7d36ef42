namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.Serialization;
    
    using ElteLix.SecureRelease.Contracts.Resources;

    /// <summary>
    /// A step in a job processing sequence.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = Constants.ContractsNamespace)]
    [DebuggerDisplay("{Name}, {State}")]
    public class JobActivityStep : JobActivityBase, IEquatable<JobActivityStep>
    {
        /// <summary>
        /// The ReleasingSubState indicating that the user has been matched and the job is queued for printing.
        /// </summary>
        public const string Releasing_Queueing = "Queueing";

        /// <summary>
        /// The ReleasingSubState indicating that the job is being sent to the printer.
        /// </summary>
        public const string Releasing_Printing = "Printing";

        /// <summary>
        /// The ReleasingSubState indicating that the job is being rendered from PDL to the system native format.
        /// </summary>
        public const string Releasing_PdlRendering = "PdlRendering";

        /// <summary>
        /// The AnalysingSubState indicating that we are in the process of Converting this print job to the format PRS expects.
        /// </summary>
        public const string Analysing_Converting = "Converting";

        /// <summary>
        /// The AnalysingSubState indicating that we are in the process of performing page counting on the document.
        /// </summary>
        public const string Analysing_PageCounting = "PageCounting";

        /// <summary>
        /// Initialises a new instance of the <see cref="JobActivityStep"/> class.
        /// </summary>
        public JobActivityStep()
        {
            // This is a nice sensible default
            this.LifetimeInSeconds = 10 * 60;

            // By default, every job step should be started automatically
            this.AutomaticallyStart = true;
        }

        /// <summary>
        /// Gets or sets the state of this job activity.
        /// </summary>
        [DataMember(IsRequired = true)]
        public override JobActivityState State
        {
            // Here we don't need to perform any validation, as we won't accept ne state other than what we are
            // given. 
            get
            {
                // If we are expired, this will modify the state, set the message as appropriate, and return
                // the new state.
                if (base.State == JobActivityState.InProgress && this.IsExpired)
                {
                    // Reading State has a side effect: an in-progress step past its lifetime is
                    // moved to Expired and given a message. Any getter call can change the stored
                    // state, including the one made during serialization. The InProgress condition
                    // means this happens once.
                    base.State = JobActivityState.Expired;
                    this.Message = string.Format("Maximum life-time of '{0}' seconds has been exceeded", this.LifetimeInSeconds);
                }

                // Expired persists after the switch, because IsExpired treats an Expired base
                // state as expired without checking the clock.
                return base.State;
            }

            set
            {
                // The value is stored as given, with no transition check.
                base.State = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum time in seconds, relative to when the activity was started, that this activity can be considered to 
        /// still be alive.
        /// </summary>
        /// <remarks>If this is set to -1, it is never considered to expire.</remarks>
        [DataMember(IsRequired = true)]
        public int LifetimeInSeconds { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance should be automatically started when all prior
        /// job steps are complete.
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool AutomaticallyStart { get; set; }

        /// <summary>
        /// Gets the duration of this step in seconds.
        /// </summary>
        /// <value>The duration.</value>
        public int Duration
        {      
            get
            {
                if (this.Started != null && this.Finished != null)
                {
                    // The cast truncates to whole seconds. For example, Started 10:00:00 and
                    // Finished 10:00:59.9 gives 59.
                    return (int)(this.Finished.Value - this.Started.Value).TotalSeconds;
                }
                else if (this.Started != null)
                {
                    // A running step is measured against the current UTC time, so Started is
                    // expected in UTC. The result grows on each read.
                    return (int)(DateTime.UtcNow - this.Started.Value).TotalSeconds;
                }

                // -1 means the step never started, including when Finished is set without Started.
                // IsExpired treats -1 as not expired.
                return -1;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has expired.
        /// </summary>
        /// <value>If <see langword="true"/>, this instance has expired; otherwise, <see langword="false"/>.</value>
        public bool IsExpired
        {
            get
            {
                if (base.State == JobActivityState.Expired)
                {
                    return true;
                }

                var duration = this.Duration;
                // The check is strictly greater than. With the default 600 seconds, 600 is still
                // alive and 601 is expired. A lifetime of -1 never expires.
                return LifetimeInSeconds != -1 && duration != -1 && duration > LifetimeInSeconds;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has finished.
        /// </summary>
        /// <value>If <see langword="true"/> this instance has finished; otherwise, <see langword="false"/>.</value>
        public bool IsComplete
        {
            // Skipped counts as finished, but Failed and Expired do not.
            get { return base.State == JobActivityState.Completed || base.State == JobActivityState.Skipped; }
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as JobActivityStep);
        }

        /// <summary>
        /// Determines whether the specified <see cref="JobActivityStep"/> is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="JobActivityStep"/> to compare with this instance.</param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="JobActivityStep"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool Equals(JobActivityStep other)
        {
            if (ReferenceEquals(other, null) || other.GetType() != this.GetType())
            {
                return false;
            }

            // Identity is the exact runtime type plus Name. State, timing and lifetime are
            // ignored, so steps can be found by name in lists.
            return object.Equals(Name, other.Name);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            // The hash uses Name only, which keeps it consistent with Equals.
            return Name != null ? Name.GetHashCode() : 0;
        }

        /// <summary>
        /// Deeps the clone.
        /// </summary>
        /// <returns>An exact copy of the object.</returns>
        public JobActivityStep DeepClone()
        {
            // The base overload fills the new instance. The two fields declared here are copied
            // afterwards, replacing the constructor defaults.
            var jobActivity = this.DeepClone(new JobActivityStep());

            jobActivity.LifetimeInSeconds = this.LifetimeInSeconds;
            jobActivity.AutomaticallyStart = this.AutomaticallyStart;

            return jobActivity;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return string.Format("{0}, {1}", base.ToString(), this.LifetimeInSeconds);
        }
    }
}
