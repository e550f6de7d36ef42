/*
 * Turns a Deny result into an InvalidOperationException whose message names the operation and the
 * job's Identifier; any other value returns without effect.
 */
using System;
using System.Globalization;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    public static class JobOperationAllowedExtensions
    {
        /// <summary>
        /// jobInformation is read only on Deny, so a null job passes silently when the operation is
        /// allowed.
        /// </summary>
        public static void ThrowInvalidOperationWhenJobOperationDenied(
            this JobOperationAllowed jobOperationAllowed,
            JobInformation jobInformation,
            JobOperation jobOperation)
        {
            if (jobOperationAllowed == JobOperationAllowed.Deny)
            {
                throw new InvalidOperationException(
                    String.Format(
                        CultureInfo.CurrentCulture,
                        Resources.Strings.JobOperationDenied,
                        jobOperation,
                        jobInformation.Identifier));
            }
        }
    }
}
