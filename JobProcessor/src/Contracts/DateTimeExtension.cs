/*
 * Converts DateTime to and from the round-trip "o" text used for times in the contracts.
 */
using System;
using System.Globalization;

namespace ElteLix.PrintAgent.Contracts
{
    public static class DateTimeExtension
    {
        public static string RoundTripToString(this DateTime time)
        {
            return time.ToString("o", CultureInfo.InvariantCulture);
        }

        public static DateTime RoundTripToDateTime(this string timeString)
        {
            // Null or empty text gives DateTime.MinValue instead of throwing, which matches
            // setters that store null for a missing time.
            if (String.IsNullOrEmpty(timeString))
            {
                return DateTime.MinValue;
            }
            // RoundtripKind restores the Kind recorded in the text, so a UTC value written by
            // RoundTripToString is read back as UTC.
            return DateTime.Parse(timeString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }
}
