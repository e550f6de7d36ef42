/*
 * Formats an exception and its whole InnerException chain as numbered text sections for logging.
 * Each section lists the type, every public property read by reflection except a few excluded
 * ones, and the stack trace when one is present. Arguments that are not exceptions get null, so
 * default formatting applies to them.
 */
using System;
using System.Reflection;
using System.Text;

namespace ElteLix.AssetManagement.Library.Logging
{
    /// <summary>
    /// A custom formatter to pretty-print an exception including its InnearExceptions.
    /// Usage:
    ///    string.Format(new ExceptionFormatter(), "{0}", exception);
    /// </summary>
    public sealed class ExceptionFormatter : ICustomFormatter
    {
        /// <summary>
        /// Underline printed below each section heading.
        /// </summary>
        private const string TextSeparator = "=============================================";

        public ExceptionFormatter()
        {
        }

        /// <summary>
        /// The only method implementation from ICustomFormatter interface
        /// </summary>
        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            // A null argument throws instead of falling back to default formatting.
            if (arg == null)
            {
                throw new ArgumentNullException("arg");
            }

            Exception exception = arg as Exception;
            if (exception == null)
            {
                // Not an exception, pass the buck to default handling
                return null;
            }

            StringBuilder exceptionInfo = new StringBuilder();
            int exceptionIndex = 1;
            exceptionInfo.AppendFormat("Exception...", new object[0]);
            do
            {
                // Sections are numbered from 1 in chain order, so an exception with one inner
                // exception yields sections 1) and 2).
                exceptionInfo.AppendFormat("{0}{0}{1}) Exception Information{0}{2}", Environment.NewLine, exceptionIndex.ToString(formatProvider), TextSeparator);
                exceptionInfo.AppendFormat("{0}Exception Type: {1}", Environment.NewLine, exception.GetType().FullName);
                foreach (PropertyInfo exceptionProperty in exception.GetType().GetProperties())
                {
                    // InnerException and StackTrace are excluded because the loop prints them in
                    // their own way; TargetSite and Data are left out as well.
                    if (exceptionProperty.Name != "InnerException" &&
                        exceptionProperty.Name != "StackTrace" &&
                        exceptionProperty.Name != "TargetSite" &&
                        exceptionProperty.Name != "DataDictionaryMessage" && // to avoid redundancy
                        exceptionProperty.Name != "Data")
                    {
                        if (exceptionProperty.GetValue(exception, null) == null)
                        {
                            // Print "NULL" for null
                            exceptionInfo.AppendFormat("{0}{1}: NULL", Environment.NewLine, exceptionProperty.Name);
                        }
                        else
                        {
                            // Values are rendered through their own ToString, and each property is
                            // read twice, once for the null test.
                            exceptionInfo.AppendFormat("{0}{1}: {2}", Environment.NewLine, exceptionProperty.Name, exceptionProperty.GetValue(exception, null));
                        }
                    }
                }
                if (exception.StackTrace != null)
                {
                    exceptionInfo.AppendFormat("{0}{0}StackTrace Information{0}{1}", Environment.NewLine, TextSeparator);
                    exceptionInfo.AppendFormat("{0}{1}", Environment.NewLine, exception.StackTrace);
                }
                exceptionIndex++;
                // Only the InnerException chain is followed, and the loop stops after the
                // innermost exception.
                exception = exception.InnerException;
            }
            while (exception != null);
            exceptionInfo.AppendFormat("{0}", Environment.NewLine);

            return exceptionInfo.ToString();
        }
    }
}
