namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.Serialization;
    
    using ElteLix.SecureRelease.Contracts.Resources;

    /// <summary>
    /// A description of the activities associated with a job.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = Constants.ContractsNamespace)]
    [DebuggerDisplay("{Name}, {State}")]
    public class JobActivity : JobActivityBase, IEquatable<JobActivity>
    {
        /// <summary>
        /// The name of the 'Releasing' activity
        /// </summary>
        /// <remarks>This may be specified as a well-known id in the DPE Service configuration settings.</remarks>
        public const string Releasing = "Releasing";

        /// <summary>
        /// The name of the 'Analysing' activity
        /// </summary>
        /// <remarks>This may be specified as a well-known id in the DPE Service configuration settings.</remarks>
        public const string Analysing = "Analysing";

        /// <summary>
        /// Initialises a new instance of the <see cref="JobActivity"/> class.
        /// </summary>
        public JobActivity()
        {
            // This stamps the contract version as 1.0 on every new instance, including the target
            // of DeepClone.
            this.ContractVersion = new Version(1, 0);

            // Initialise the activity steps
            this.Steps = new List<JobActivityStep>();

            // By default, automatically start the first step
            this.AutomaticallyStartFirstStep = true;
        }

        /// <summary>
        /// Gets or sets the steps in this activity. 
        /// </summary>
        [DataMember(IsRequired = true)]
        public List<JobActivityStep> Steps { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the first step in this job activity should be started 
        /// automatically. 
        /// </summary>
        /// <remarks>In processes such as Analysing, this is set to true, as we wish to start that activity almost instantly.
        /// However in Releasing, this is set to false, as we wish the first step to synchronise with a request from a device.
        /// </remarks>
        [DataMember(IsRequired = true)]
        public bool AutomaticallyStartFirstStep { get; set; }
        
        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as JobActivity);
        }

        /// <summary>
        /// Determines whether the specified <see cref="JobActivity"/> is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="JobActivity"/> to compare with this instance.</param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="JobActivity"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool Equals(JobActivity other)
        {
            if (ReferenceEquals(other, null) || other.GetType() != this.GetType())
            {
                return false;
            }

            return Name.Equals(other.Name) && Steps.SequenceEqual(other.Steps);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            // Equal activities share a Name, so hashing by Name alone stays consistent with
            // Equals.
            return Name.GetHashCode();
        }

        /// <summary>
        /// Deeps the clone.
        /// </summary>
        /// <returns>An exact copy of the object.</returns>
        public JobActivity DeepClone()
        {
            JobActivity jobActivity = this.DeepClone(new JobActivity());

            jobActivity.AutomaticallyStartFirstStep = this.AutomaticallyStartFirstStep;
            // The new instance already has an empty Steps list from its constructor, so AddRange
            // fills it. Each step is cloned, so changes to the copy never reach the original's
            // steps.
            jobActivity.Steps.AddRange(this.Steps.Select(step => step.DeepClone()));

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
            return string.Format("{0}, {1}", base.ToString(), string.Join(", ", this.Steps.Select(jobActivityStep => jobActivityStep.ToString()).ToArray()));
        }

        /// <summary>
        /// Validates the job activity.
        /// </summary>
        /// <remarks>Jobs that are finished or in with a state other than 'InProgress' will not be validated.</remarks>
        public void Validate()
        {
            // Before we do anything: see if our steps determine our overall job state...
            if (State == JobActivityState.InProgress)
            {
                // This closure performs the repetitive validation functions for each of the given steps
                System.Func<List<JobActivityStep>.Enumerator, bool> ValidateStep =
                    (List<JobActivityStep>.Enumerator e) =>
                    {
                        // The closure reads only Current. The enumerator is a struct passed by
                        // value, so this call never advances the loop's enumerator.
                        JobActivityStep step = e.Current;

                        if (step == null)
                        {
                            // Null entries are passed over without affecting the outcome.
                            return true;
                        }

                        // Step may be in progress.
                        if (step.IsExpired)
                        {
                            // Expiry is checked before failure. Returning false stops the walk, so
                            // later steps are not promoted, and the activity takes the step's
                            // message.
                            State = JobActivityState.Expired;
                            Message = step.Message;
                            Finished = DateTime.UtcNow;

                            return false;
                        }
                        else if (step.State == JobActivityState.Failed)
                        {
                            State = JobActivityState.Failed;
                            Message = step.Message;
                            Finished = DateTime.UtcNow;

                            return false;
                        }

                        return true;
                    };

                // Only step states change during the walk, never the list itself, so the
                // enumerator stays valid.
                List<JobActivityStep>.Enumerator stepEnumerator = Steps.GetEnumerator();

                // With no steps nothing happens, and the activity stays InProgress.
                if (stepEnumerator.MoveNext())
                {
                    // Fetch our current job as a reference point.
                    JobActivityStep prev = stepEnumerator.Current;

                    // With a single step, only that step is validated, and its own completion
                    // decides the activity.
                    bool isComplete = prev.IsComplete;

                    // It is possible that this job activity was previously complete, but we updated it to expect more work
                    // So we need to handle this case outside of the loop. Proceed to perform validation
                    while (ValidateStep(stepEnumerator) && stepEnumerator.MoveNext())
                    {
                        // For now, we only mark a step as completed if we have actually *been* told that, so we can
                        // be progressive in our implementation.
                        JobActivityStep item = stepEnumerator.Current;

                        // A later step that has left NotStarted settles the one before it: an
                        // unstarted predecessor becomes Skipped, and a running one becomes
                        // Completed. Only the immediate predecessor is changed. With NotStarted,
                        // NotStarted, Completed, the first step stays NotStarted in this pass.
                        if (item.State != JobActivityState.NotStarted && prev.State == JobActivityState.NotStarted)
                        {
                            prev.State = JobActivityState.Skipped;
                            prev.Message = "Step skipped. No other information available";
                        }
                        else if (item.State != JobActivityState.NotStarted && prev.State == JobActivityState.InProgress)
                        {
                            prev.State = JobActivityState.Completed;
                        }

                        prev = item;
                        // prev and item are the same object here, so this tracks whether the
                        // latest step reached is complete. Completed, InProgress gives false;
                        // Completed, Completed gives true.
                        isComplete = prev.IsComplete && item.IsComplete;
                    }

                    // Finish our Job activity, if all its steps are now finished:
                    if (isComplete)
                    {
                        // A failure or expiry in the last step leaves isComplete false, so
                        // Completed never overwrites those outcomes.
                        State = JobActivityState.Completed;
                        Finished = DateTime.UtcNow;
                    }
                }
            }
        }
    }
}
