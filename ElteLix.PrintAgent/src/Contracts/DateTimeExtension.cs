/*
 * Converts DateTime values to and from text for data contract fields, writing the XML schema form
 * and reading back several standard formats.
 */
namespace ElteLix.PrintAgent.Contracts
{
    using System;
    using System.Globalization;
    using System.Xml;

    public static class DateTimeExtension
    {
        public static string RoundTripToString(this DateTime time)
        {
            return XmlConvert.ToString(time, XmlDateTimeSerializationMode.Unspecified);
        }

        public static DateTime RoundTripToDateTime(this string timeString)
        {
            var knownTimeFormats = new[] { "u", "O", "s" };

            DateTime date;
            // Tries the "u", "O" and "s" formats first, using the current culture and asking for
            // UTC adjustment. Anything else falls through to XmlConvert, which throws on text it
            // cannot read.
            if (DateTime.TryParseExact(timeString, knownTimeFormats, null, DateTimeStyles.AdjustToUniversal, out date))
            {
                return date;
            }
            else
            {
                return XmlConvert.ToDateTime(timeString, XmlDateTimeSerializationMode.Unspecified);
            }
        }
    }
}
