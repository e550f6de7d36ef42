using System;
using System.Collections;
using System.Collections.Generic;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// A class which defines the logic for comparing two objects of type <see cref="JobInformation"/>.
    /// </summary>
    public sealed class JobInformationComparer : IEqualityComparer<JobInformation>
    {
        /// <summary>
        /// <para>Returns an instance of <see cref="JobInformationComparer"/>.</para>
        /// </summary>
        public static IEqualityComparer<JobInformation> Comparer { get { return JobInformationComparer.comparer; } }

        /// <summary>
        /// Initializes a new instance of <see cref="JobInformationComparer"/>.
        /// </summary>
        public JobInformationComparer()
        {
        }

        /// <summary>
        /// Determines whether the specified JobInformation objects are equal.
        /// </summary>
        /// <param name="lhs">The first JobInformation object to compare.</param>
        /// <param name="rhs">The second JobInformation object to compare.</param>
        /// <returns>true if the specified JobInformation objects are equal; otherwise, false.</returns>
        public bool Equals(JobInformation lhs, JobInformation rhs)
        {
            // Equality is whatever JobInformation.Equals defines, so this comparer stays in step
            // with that type's own rules. lhs must not be null. GetCompatibleDevices uses it to
            // find a job in Jobs.
            return lhs.Equals(rhs);
        }

        /// <summary>
        /// Returns a hash code for the specified JobInformation.
        /// </summary>
        /// <param name="jobInformation">The JobInformation for which a hash code is to be returned.</param>
        /// <returns>A hash code for the specified JobInformation.</returns>
        public int GetHashCode(JobInformation jobInformation)
        {
            // This delegates for the same reason as Equals. Jobs that are equal must give the same
            // hash, or hashed collections using this comparer will miss matches. The argument must
            // not be null.
            return jobInformation.GetHashCode();
        }

        /// <summary>
        /// A comparer instance.
        /// </summary>
        private static IEqualityComparer<JobInformation> comparer = new JobInformationComparer();
    }
}
