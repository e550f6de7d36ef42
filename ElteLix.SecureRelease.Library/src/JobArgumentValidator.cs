using System;
using System.Linq;
using ElteLix.SecureRelease.Contracts.SecureReleaseService;
using ElteLix.SecureRelease.Library.Resources;

namespace ElteLix.SecureRelease.Library
{
    /// <summary>
    /// Provides standard argument validation methods
    /// for checking <see cref="SecureReleasePrintJob"/>.
    /// </summary>
    public static class JobArgumentValidator
    {
        /// <summary>
        /// Validates a <see cref="Guid"/> representing job identifier from a parameter. It checks if the job identifier is empty.
        /// </summary>
        /// <param name="argumentName">The name of the argument variable.</param>
        /// <param name="jobId">The job identifier that should be checked.</param>
        /// <exception cref="ArgumentException">Argument values <paramref name="jobId"/> is the empty guid.</exception>
        public static void ValidatePrintJobIdentifier(string argumentName, Guid jobId)
        {
            // Only the empty Guid is rejected; any other value passes this check.
            if (Guid.Empty.Equals(jobId))
            {
                throw new ArgumentException(Strings.CannotUseEmptyGuidAsPrintJobIdentifier, argumentName);
            }
        }
    }
}
