using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElteLix.Library.Properties;

namespace ElteLix.Library
{
    /// <summary>
    /// Provides methods for validating arguments.
    /// </summary>
    public static class ArgumentValidator
    {
        #region Methods

        /// <summary>
        /// Ensures the time parameter represents a UTC time.
        /// </summary>
        /// <param name="argumentName">The name of the parameter being validated.</param>
        /// <param name="time">The time being validated.</param>
        /// <returns>If the specified time is marked local, a UTC time equal to the local time, otherwise the specified time.</returns>
        public static DateTime EnsureUtcTime(string argumentName, DateTime time)
        {
            // Unspecified kind is rejected because converting it to UTC would mean guessing
            // whether it is local or universal.
            if (DateTimeKind.Unspecified == time.Kind)
            {
                throw new ArgumentException(SR.UnspecifiedDateTimeKind, argumentName);
            }

            DateTime value = time;

            // Only Local values are converted, and UTC values pass through unchanged. For example,
            // 10:00 Local in a UTC+2 zone becomes 08:00 UTC.
            if (DateTimeKind.Local == time.Kind)
            {
                value = time.ToUniversalTime();
            }

            return value;
        }

        /// <summary>
        /// Validates that a value is not null.
        /// </summary>
        /// <param name="argumentName">The name of the parameter being validated.</param>
        /// <param name="value">The value being validated.</param>
        public static void ValidateArgumentNotNull(string argumentName, object value)
        {
            // Unlike the other checks here, this raises ArgumentNullException and carries only the
            // argument name.
            if (value == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        /// <summary>
        /// Validates that a value is not null or empty.
        /// </summary>
        /// <param name="argumentName">The name of the parameter being validated.</param>
        /// <param name="value">The value being validated.</param>
        public static void ValidateArgumentNotNullOrEmpty(string argumentName, string value)
        {
            // Null and empty strings both raise ArgumentException, not ArgumentNullException.
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, SR.ArgumentMustNotBeEmpty, argumentName), argumentName);
            }
        }

        /// <summary>
        /// Validates that a value is not null or empty.
        /// </summary>
        /// <typeparam name="T">The type of the elements of the <paramref name="value" /> parameter.</typeparam>
        /// <param name="argumentName">The name of the parameter being validated.</param>
        /// <param name="value">The value being validated.</param>
        public static void ValidateArgumentNotNullOrEmpty<T>(string argumentName, IEnumerable<T> value)
        {
            // Count() reads a collection's Count directly but fully enumerates any other sequence,
            // so a lazy query is evaluated here and again by the caller.
            if ((value == null) || (value.Count() == 0))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, SR.ArgumentMustNotBeEmpty, argumentName), argumentName);
            }
        }

        /// <summary>
        /// Validates that an id is not the Guid.Empty.
        /// </summary>
        /// <param name="argumentName">The name of the parameter being validated.</param>
        /// <param name="id">The id being validated.</param>
        public static void ValidateIdentifier(string argumentName, Guid id)
        {
            // Only Guid.Empty is rejected, and any other value passes.
            Guid emptyGuid = System.Guid.Empty;
            if (emptyGuid.Equals(id))
            {
                throw new ArgumentException(SR.CannotUseEmptyGuidAsIdentifier, argumentName);
            }
        }

        /// <summary>
        /// Validates that a property is not null.
        /// </summary>
        /// <param name="argumentName">The name of the parameter being validated.</param>
        /// <param name="propertyName">The name of the property being validated.</param>
        /// <param name="value">The value being validated.</param>
        public static void ValidatePropertyNotNull(string argumentName, string propertyName, object value)
        {
            // The argument itself is non-null here and one of its members is null, so
            // ArgumentException names both the argument and the property.
            if (value == null)
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, SR.PropertyCannotBeNull, argumentName, propertyName), argumentName);
            }
        }

        /// <summary>
        /// Validates that a property is not null or empty.
        /// </summary>
        /// <param name="argumentName">The name of the parameter being validated.</param>
        /// <param name="propertyName">The name of the property being validated.</param>
        /// <param name="value">The value being validated.</param>
        public static void ValidatePropertyNotNullOrEmpty(string argumentName, string propertyName, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, SR.PropertyCannotBeNullOrEmpty, argumentName, propertyName), argumentName);
            }
        }

        /// <summary>
        /// Validates that a property is not null or empty.
        /// </summary>
        /// <typeparam name="T">The type of the elements of the <paramref name="value" /> parameter.</typeparam>
        /// <param name="argumentName">The name of the parameter being validated.</param>
        /// <param name="propertyName">The name of the property being validated.</param>
        /// <param name="value">The value being validated.</param>
        public static void ValidatePropertyNotNullOrEmpty<T>(string argumentName, string propertyName, IEnumerable<T> value)
        {
            // Same enumeration cost as the argument overload: a non-collection sequence is fully
            // walked to count it.
            if ((value == null) || (value.Count() == 0))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, SR.PropertyCannotBeNullOrEmpty, argumentName, propertyName), argumentName);
            }
        }

        /// <summary>
        /// Returns the value marked as UTC: null stays null, an Unspecified kind is taken as UTC
        /// (the ticks are kept), a Local kind throws.
        /// </summary>
        /// <param name="value">The time being validated.</param>
        public static DateTime? ValidateDateTimeIsUtc(DateTime? value)
        {
            if (value.HasValue && value.Value.Kind == DateTimeKind.Local)
            {
                throw new ArgumentException(SR.ErrorTimeNotUtc, "value");
            }

            return value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value;
        }

        #endregion
    }
}
