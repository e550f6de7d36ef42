using System;
using System.Globalization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Contains helper methods used for validating method arguments.
    /// </summary>
    internal static class ArgumentValidator
    {
        /// <summary>
        /// Throws <see cref="ArgumentNullException"/> if the passed <paramref name="value"/> is null.
        /// </summary>
        /// <param name="argumentName">
        /// <para>The name of the parameter that has been passed.</para>
        /// </param>
        /// <param name="value">
        /// <para>The value to check if null.</para>
        /// </param>
        public static void ValidateArgumentNotNull(
            string argumentName,
            object value)
        {
            // Any null reference fails; empty strings and empty collections pass.
            if (null == value)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        /// <summary>
        /// Throws <see cref="ArgumentException"/> if the passed string value is null or empty.
        /// </summary>
        /// <param name="argumentName">The name of the parameter that has been passed.</param>
        /// <param name="value">
        /// <para>The string value to check.</para>
        /// </param>
        public static void ValidateArgumentNotNullOrEmpty(
            string argumentName,
            string value)
        {
            // Only null and the empty string fail; whitespace-only strings pass.
            if (String.IsNullOrEmpty(value))
            {
                throw new ArgumentException(
                    String.Format(
                        CultureInfo.CurrentCulture,
                        Resources.Strings.ErrorArgumentCannotBeNullOrEmpty,
                        argumentName),
                    argumentName);
            }
        }

        /// <summary>
        /// Throws <see cref="ArgumentException"/> if the <paramref name="value"/> isn't UTC.
        /// </summary>
        /// <param name="value">
        /// <para>The DateTime to validate.</para>
        /// </param>
        /// <returns>the DateTime with DateTimeKind equal to Utc, or null if value is null</returns>
        public static DateTime? ValidateDateTimeIsUtc(DateTime? value)
        {
            if (value.HasValue)
            {
                // Unspecified kinds are accepted and relabelled as UTC below without shifting the
                // clock value. Only Local throws.
                if (value.Value.Kind != DateTimeKind.Utc)
                {
                    // If we can't tell what kind of DateTime it is, assume it is Utc,
                    // otherwise throw because it is explicitly Local
                    if (value.Value.Kind != DateTimeKind.Unspecified)
                    {
                        throw new ArgumentException(Resources.Strings.ErrorTimeNotUtc, "value");                        
                    }
                }
            }
            
            // Only the Kind changes, not the ticks: an Unspecified 10:00 comes back as 10:00 UTC.
            // A null input returns null.
            return value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value;
        }

    }
}
