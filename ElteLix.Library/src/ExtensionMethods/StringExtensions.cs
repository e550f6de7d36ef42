using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;

namespace ElteLix.Library.ExtensionMethods
{
    public static class StringExtensions
    {
        /// <summary>
        /// Treats both null and "" as missing; whitespace counts as a value.
        /// </summary>
        public static string IfNullOrEmptyThen(this string value, string alternative)
        {
            if (string.IsNullOrEmpty(value))
                return alternative;
            else
                return value;
        }

        public static bool Like(this string value, string pattern)
        {
            // Matching ignores case by default.
            return value.Like(pattern, true);
        }

        public static bool Like(this string value, string pattern, bool ignoreCase)
        {
            // A null value matches only a null or empty pattern; an empty value against a null
            // pattern falls through to false.
            if (string.IsNullOrEmpty(pattern) && value == null)
                return true;

            // if only one of the value and the pattern is null return false
            if (value == null || pattern == null)
                return false;

            // if the pattern contains any wildcard characters
            if (pattern.Contains("*") || pattern.Contains("?"))
            {
                RegexOptions regexOptions = RegexOptions.Compiled | (ignoreCase ? RegexOptions.IgnoreCase : 0);
                // The pattern is escaped before '*' and '?' are expanded, and the match must cover
                // the whole value, so "a*" matches "abc" but not "bab".
                Regex regex = new Regex(@"\A" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", "(.{1,1})") + @"\z", regexOptions);
                return regex.IsMatch(value);
            }
            else
            { // The pattern does not include any wildcard characters
                // With no wildcards the whole string must be equal, unlike the unanchored wildcard
                // branch.
                return string.Compare(value, pattern, ignoreCase) == 0;
            }
        }

        public static string GetValue(object obj, string propertyOrField, string format, IFormatProvider formatProvider)
        {
            // Throws NullReferenceException when obj is null; the ToString overloads return early
            // before calling this with null.
            Type t = obj.GetType();

            // Properties win over fields of the same name; both lookups use the default public
            // binding, so private members are not found.
            PropertyInfo propertyInfo = t.GetProperty(propertyOrField);

            Type type = null;
            object value = null;
            if (propertyInfo != null)
            {
                type = propertyInfo.PropertyType;
                value = propertyInfo.GetValue(obj, null);
            }
            else
            {
                FieldInfo fieldInfo = t.GetField(propertyOrField);
                if (fieldInfo != null)
                {
                    type = fieldInfo.FieldType;
                    value = fieldInfo.GetValue(obj);
                }
            }

            if (type != null && value != null)
            {
                string ret = string.Empty;
                // An empty format calls ToString(); any other format calls ToString(format,
                // provider), which the member type must have or InvokeMember throws.
                if (format == string.Empty)
                {
                    ret = type.InvokeMember("ToString",
                          BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod,
                          null, value, null) as string;
                }
                else
                {
                    ret = type.InvokeMember("ToString",
                          BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod,
                          null, value, new object[] { format, formatProvider }) as string;
                }

                return ret;
            }

            // Null means no such member or a null member value, and the caller then keeps the
            // placeholder text as written.
            return null;
        }

        /// <summary>
        /// using regular expressions this function will return a formatted string
        /// </summary>
        /// <param name="objectToFormat">object to be formatted</param>
        /// <param name="format">format {Name} {Age:D3} {salary:C}</param>
        /// <param name="formatArguments">arguments passed to string.format on the result, if any are given</param>
        /// <returns>the formatted string</returns>
        public static string ToString(this object objectToFormat, String format, params object[] formatArguments)
        {
            return ToString(objectToFormat, GetValue, null, format, formatArguments);
        }

        /// <summary>
        /// using regular expressions this function will return a formatted string
        /// </summary>
        /// <param name="objectToFormat">object to be formatted</param>
        /// <param name="formatProvider">use this format</param>
        /// <param name="format">format {Name} {Age:D3} {salary:C}</param>
        /// <param name="formatArguments">arguments passed to string.format on the result, if any are given</param>
        /// <returns>the formatted string</returns>
        public static string ToString(this object objectToFormat, IFormatProvider formatProvider, String format, params object[] formatArguments)
        {
            return ToString(objectToFormat, GetValue, formatProvider, format, formatArguments);
        }

        /// <summary>
        /// using regular expressions this function will return a formatted string
        /// </summary>
        /// <param name="objectToFormat">object to be formatted</param>
        /// <param name="format">format {Name} {Age:D3} {salary:C}</param>
        /// <param name="formatArguments">arguments passed to string.format on the result, if any are given</param>
        /// <returns>the formatted string</returns>
        public static string ToString(this object objectToFormat, Func<object, string, string, IFormatProvider, string> getValue, IFormatProvider formatProvider, String format, params object[] formatArguments)
        {
            // A null object returns the template unchanged, with no placeholders filled and no
            // formatArguments applied.
            if (objectToFormat == null) return format;
            StringBuilder returnString =
                new StringBuilder();


            // Format is written in brackets
            Regex regex =
                new Regex(@"({)([^}]+)(})",
                          RegexOptions.IgnoreCase);

            MatchCollection matches =
                regex.Matches(format);

            int strindex = 0;

            foreach (Match match in matches)
            {
                Group group = match.Groups[2];
                int index = group.Index;

                // The text before a placeholder runs from strindex up to the '{'. For "Hi {Name}",
                // group index is 4 and strindex 0, giving length 3, which is "Hi ".
                int length = index - strindex - 1;
                returnString.Append(format.Substring(strindex, length));

                string propertyOrFieldName = string.Empty;
                String formatInstructions = string.Empty;
                // Only the first colon splits name from format, so "Time:hh:mm" gives name "Time"
                // and format "hh:mm".
                int firstColon = group.Value.IndexOf(":");
                if (firstColon == -1)
                    propertyOrFieldName = group.Value;
                else
                {
                    propertyOrFieldName = group.Value.Substring(0, firstColon);
                    formatInstructions = group.Value.Substring(firstColon + 1);
                }

                string val = getValue(objectToFormat, propertyOrFieldName, formatInstructions, formatProvider);

                // Null or empty values put the original "{...}" back, so unknown names stay
                // visible and can still reach string.Format below.
                if (!string.IsNullOrEmpty(val))
                    returnString.Append(val);
                else
                {
                    returnString.Append("{");
                    returnString.Append(group.Value);
                    returnString.Append("}");
                }
                // Skips past the closing '}'. For "Hi {Name}!", this is 4 + 4 + 1 = 9, the index
                // of "!".
                strindex = group.Index + group.Length + 1;
            }

            if (strindex < format.Length)
            {
                returnString.Append(format.Substring(strindex));
            }

            if (formatArguments.Length == 0)
                return returnString.ToString();

            // Runs only when arguments are given; leftover braces from unresolved placeholders
            // then become string.Format items and can throw FormatException.
            return string.Format(returnString.ToString(), formatArguments);
        }
    }
}
