/*
 * Converts between .NET camel-case names and IPP dash-separated keywords so that enum members can
 * be written as keywords and parsed back. Extension methods forward to the static methods.
 */
using System;
using System.Text;

namespace ElteLix.IppCore
{
    internal static class IppFormatterExtensions
    {
        public static string CamelCaseToDashSeparated(this Enum e) => IppFormatter.CamelCaseToDashSeparated(Convert.ToString(e));

        public static T DashSeparatedToEnum<T>(this string str) where T : struct => IppFormatter.DashSeparatedToEnum<T>(str);
    }

    public static class IppFormatter
    {
        /// <summary>
        /// A dash goes before each uppercase letter after the first and before the first digit of a
        /// digit run, and everything is lowercased: "Iso11Up" becomes "iso-11-up".
        /// </summary>
        public static string CamelCaseToDashSeparated(string str)
        {
            var buf = new StringBuilder();
            var lastIsDigit = false;
            foreach (var c in str)
            {
                if (buf.Length > 0)
                {
                    if (char.IsUpper(c))
                    {
                        buf.Append('-');
                    }
                    else if (char.IsDigit(c))
                    {
                        if (!lastIsDigit)
                        {
                            buf.Append('-');
                        }
                    }
                }
                buf.Append(char.ToLower(c));
                lastIsDigit = char.IsDigit(c);
            }
            return buf.ToString();
        }

        /// <summary>
        /// Dashes are dropped, and the first letter and each letter after a dash are uppercased
        /// while the others are lowercased: "iso-11-up" becomes "Iso11Up".
        /// </summary>
        public static string DashSeparatedToCamelCase(string str)
        {
            var buf = new StringBuilder();
            var toUpper = true;
            foreach (var c in str)
            {
                if (c == '-')
                {
                    toUpper = true;
                }
                else
                {
                    buf.Append(toUpper ? char.ToUpper(c) : char.ToLower(c));
                    toUpper = false;
                }
            }
            return buf.ToString();
        }

        /// <summary>
        /// Enum.TryParse here is case-sensitive and also accepts numeric strings; a failure throws
        /// FormatException naming the input and target type.
        /// </summary>
        public static T DashSeparatedToEnum<T>(string str) where T : struct
        {
            if (Enum.TryParse<T>(DashSeparatedToCamelCase(str), out var value))
            {
                return value;
            }
            else
            {
                throw new FormatException($"Cannot parse '{str}' to {typeof(T)}");
            }
        }
    }
}
