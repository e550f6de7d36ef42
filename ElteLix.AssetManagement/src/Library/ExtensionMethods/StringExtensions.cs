/*
 * String helpers: a fallback for null or empty text, wildcard matching, regular-expression
 * matching and a whitespace check. Like and Matches ignore case unless told otherwise, and they
 * treat a null value as matching only a null or empty pattern.
 */
using System;
using System.Text.RegularExpressions;

// ReSharper disable once CheckNamespace
namespace ElteLix.AssetManagement.Library.ExtensionMethods
{
    public static class StringExtensions
    {
        public static string IfNullOrEmptyThen(this string value, string alternative)
        {
            return string.IsNullOrEmpty(value) ? alternative : value;
        }

        // SQL-like string matching.
        public static bool Like(this string value, string pattern)
        {
            return value.Like(pattern, true);
        }

        public static bool Like(this string value, string pattern, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(pattern) && value == null)
                return true;

            if (value == null)
                return false;

            // A '?' stands for exactly one character, so "a?c" matches "abc" but not "ac"; without
            // any wildcard the whole string must equal the pattern.
            if (pattern.Contains("*") || pattern.Contains("?"))
            {
                var options = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
                // The pattern is escaped before '*' and '?' are expanded, so the dot added by ".*" is
                // not escaped again, and the result must match the whole string. For example,
                // "*.log" becomes "\A.*\.log\z".
                var regex = @"\A" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", "(.{1,1})") + @"\z";
                return Regex.IsMatch(value, regex, options);
            }
            return string.Compare(value, pattern, ignoreCase) == 0;
        }

        public static bool Matches(this string value, string pattern)
        {
            return value.Matches(pattern, true);
        }

        public static bool Matches(this string value, string pattern, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(pattern) && value == null)
                return true;

            if (value == null)
                return false;

            var options = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            // The pattern is a full regular expression and is not anchored, so "log" matches
            // "catalog".
            return Regex.IsMatch(value, pattern, options);
        }

        public static bool IsNullOrWhiteSpace(
            this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
