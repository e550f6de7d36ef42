/*
 * Renders an exception and its whole chain of inner exceptions as one readable text block. Each
 * exception gets a numbered section with its type name, most of its public property values and,
 * when present, its stack trace. The loop then steps to the inner exception until the chain ends.
 */
using System;
using System.Text;

namespace ElteLix.Library
{
    public sealed class ExceptionFormatter : ICustomFormatter
    {
        private const string TextSeparator = "=============================================";

        //------------------------------------------------------------------------
        // PUBLIC METHODS
        //------------------------------------------------------------------------

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            // A null argument throws. A non-exception argument returns null, which means no text
            // is produced for it.
            if (arg == null)
            {
                throw new ArgumentNullException("arg");
            }
            Exception exception = arg as Exception;
            if (exception == null)
            {
                return null;
            }
            StringBuilder exceptionInfo = new StringBuilder();
            // Sections are numbered from 1, starting with the outermost exception. formatProvider
            // is used only to render this counter.
            int counter = 1;
            exceptionInfo.AppendFormat("Exception...");
            do
            {
                exceptionInfo.AppendFormat("{0}{0}{1}) Exception Information{0}{2}", Environment.NewLine,
                    counter.ToString(formatProvider), TextSeparator);
                // Append the exception type.
                exceptionInfo.AppendFormat("{0}Exception Type: {1}",
                    Environment.NewLine, exception.GetType().FullName);
                // Append the list of properties.
                foreach (var item in exception.GetType().GetProperties())
                {
                    // InnerException is skipped because the loop walks it itself, and StackTrace
                    // because it gets its own section below. The other names listed are left out
                    // of the output.
                    if (item.Name != "InnerException" && item.Name != "StackTrace"
                        && item.Name != "TargetSite" && item.Name != "DataDictionaryMessage"  && item.Name != "Data")
                    {
                        // A property whose value is null is printed as "NULL" instead of an empty
                        // value.
                        if (item.GetValue(exception, null) == null)
                        {
                            exceptionInfo.AppendFormat("{0}{1}: NULL",
                                Environment.NewLine, item.Name);
                        }
                        else
                        {
                            exceptionInfo.AppendFormat("{0}{1}: {2}",
                                Environment.NewLine, item.Name, item.GetValue(exception, null));
                        }
                    }
                }
                if (exception.StackTrace != null)
                {
                    exceptionInfo.AppendFormat("{0}{0}StackTrace Information{0}{1}",
                        Environment.NewLine, TextSeparator);
                    exceptionInfo.AppendFormat("{0}{1}", Environment.NewLine, exception.StackTrace);
                }

                counter++;
                // For example, an outer exception with one inner exception yields sections "1)"
                // and "2)", and the loop stops when InnerException is null.
                exception = exception.InnerException;
            } while (exception != null);
            // The block always ends with a newline after the last section.
            exceptionInfo.AppendFormat("{0}", Environment.NewLine);
            return exceptionInfo.ToString();
        }
    }
}
