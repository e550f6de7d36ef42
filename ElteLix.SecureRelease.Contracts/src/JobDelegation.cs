namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Serialization;

    using ElteLix.Communications.Contracts;

    /// <summary>
    /// Contains information about the delegation of a job from a Delegator (i.e. the user who submitted the job) to the Delegates (i.e. the
    /// users who are permitted to release the job).
    /// </summary>
    [Serializable]
    [DataContract(Namespace = Contracts.Constants.ContractsNamespace)]
    public class JobDelegation : BaseDataContract, IEquatable<JobDelegation>
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="JobDelegation"/> class.
        /// </summary>
        public JobDelegation()
            : this(null, new List<string>())
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="JobDelegation"/> class.
        /// </summary>
        /// <param name="delegator">The delegator.</param>
        /// <param name="delegates">The delegates.</param>
        public JobDelegation(string delegator, params string[] delegates)
            : this(delegator, delegates.ToList())
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="JobDelegation"/> class.
        /// </summary>
        public JobDelegation(string delegator, IList<string> delegates)
        {
            // The default constructor gives a null Delegator and an empty Delegates list. The
            // params overload copies the array into a new list.
            this.Delegator = delegator;
            // The list is stored by reference, so later changes by the caller show through here
            // and in equality.
            this.Delegates = delegates;
        }

        /// <summary>
        /// Gets or sets a list of SIDs indicating those users who are permitted to print the resource.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<string> Delegates { get; set; }

        /// <summary>
        /// Gets the delegates for display.
        /// </summary>
        /// <value>The delegates for display.</value>
        public string DelegatesForDisplay
        {
            get
            {
                if (this.Delegates == null)
                {
                    // A null list displays the same as an empty one.
                    return string.Empty;
                }

                // Entries are joined with commas and no spaces. For example, ["S-1-5-21",
                // "S-1-5-32"] gives "S-1-5-21,S-1-5-32".
                return string.Join(",", this.Delegates.ToArray());
            }
        }

        /// <summary>
        /// Gets or sets a SID of the owner of the resource who is delegating printing permissions.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Delegator { get; set; }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as JobDelegation);
        }

        /// <summary>
        /// Determines whether the specified <see cref="JobDelegation"/> is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="JobDelegation"/> to compare with this instance.</param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="JobDelegation"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool Equals(JobDelegation other)
        {
            if (ReferenceEquals(other, null) || other.GetType() != this.GetType())
            {
                return false;
            }

            // SIDs compare case-insensitively. Delegates must match in order and count, two null
            // lists are equal, and a null list never equals an empty one.
            return string.Equals(this.Delegator, other.Delegator, StringComparison.OrdinalIgnoreCase)
                   && this.Delegates == null == (other.Delegates == null)
                   && (this.Delegates == null
                       || this.Delegates.SequenceEqual(other.Delegates, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            return (this.Delegator != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(this.Delegator) : 0)
                   ^ (this.Delegates != null
                          ? this.Delegates.Aggregate(17, (h, d) => unchecked((h * 31) + (d != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(d) : 0)))
                          : 0);
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // The result has the form Delegator='S-1-5-21'|Delegates='S-1-5-32,S-1-5-33'.
            return string.Format(CultureInfo.CurrentCulture, "Delegator='{0}'|Delegates='{1}'", this.Delegator, this.DelegatesForDisplay);
        }
    }
}
