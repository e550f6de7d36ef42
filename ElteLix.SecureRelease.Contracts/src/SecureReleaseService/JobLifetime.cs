using System;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    /// <summary>
    /// Defines the time a <see cref="Job"/> should remain operational
    /// and what action to take when the <see cref="Job"/> expires.
    /// </summary>
    [Serializable]
    public struct JobLifetime
    {
        /// <summary>
        /// Defines the action to take when the <see cref="Job"/> expires.
        /// </summary>
        public JobLifetimeAction Action { get; set; }

        /// <summary>
        /// Describes the time when the <see cref="Job"/> expires.
        /// </summary>
        public DateTime? ExpiryTimeUtc { get; set; }
    }
}
