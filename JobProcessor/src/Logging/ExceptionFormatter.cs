/*
 * Turns an exception and its whole chain of inner exceptions into one multi-line text block for
 * logging. The formatter keeps no state between calls, so the single shared Instance can serve any
 * caller.
 */
using System;
using System.Reflection;
using System.Text;
using JetBrains.Annotations;

namespace ElteLix.PrintAgent.Logging
{
    public sealed class ExceptionFormatter : ICustomFormatter
    {
        public static readonly ICustomFormatter Instance = new ExceptionFormatter();
        private const string TextSeparator = "=============================================";

        /// <summary>
        /// Returns null for any argument that is not an exception. The format string is ignored,
        /// and formatProvider is used only to print the section counter.
        /// </summary>
        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if (arg == null)
                throw new ArgumentNullException(nameof(arg));

            var exception = arg as Exception;
            if (exception == null)
                return null;

            var result = new StringBuilder();

            var errorCount = 1;
            result.AppendFormat("Exception...");
            // Each pass writes one numbered section and then moves to InnerException. For example,
            // an exception wrapping one inner exception yields sections 1) and 2), outermost
            // first.
            do
            {
                result.AppendFormat("{0}{0}{1}) Exception Information{0}{2}", Environment.NewLine, errorCount.ToString(formatProvider), TextSeparator);

                result.AppendFormat("{0}Exception Type: {1}", Environment.NewLine, exception.GetType().FullName);

                // Every public property is printed by reflection except the five names excluded
                // below. The inner exception and stack trace get their own handling rather than a
                // property line, and a null value prints as NULL.
                foreach (PropertyInfo pInfo in exception.GetType().GetProperties())
                {
                    if (pInfo.Name != "InnerException" &&
                        pInfo.Name != "StackTrace" &&
                        pInfo.Name != "TargetSite" &&
                        pInfo.Name != "DataDictionaryMessage" &&
                        pInfo.Name != "Data")
                    {
                        if (pInfo.GetValue(exception, null) == null)
                            result.AppendFormat("{0}{1}: NULL", Environment.NewLine, pInfo.Name);
                        else
                            result.AppendFormat("{0}{1}: {2}", Environment.NewLine, pInfo.Name, pInfo.GetValue(exception, null));
                    }
                }

                if (exception.StackTrace != null)
                {
                    result.AppendFormat("{0}{0}StackTrace Information{0}{1}", Environment.NewLine, TextSeparator);
                    result.AppendFormat("{0}{1}", Environment.NewLine, exception.StackTrace);
                }

                errorCount++;
                exception = exception.InnerException;
            } while (exception != null);

            result.AppendFormat("{0}", Environment.NewLine);

            return result.ToString();
        }
    }
}
