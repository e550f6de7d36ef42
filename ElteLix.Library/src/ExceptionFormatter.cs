using System;
using System.Reflection;
using System.Text;

namespace ElteLix.Library
{
    /// <summary>
    /// The Exception formatter
    /// </summary>
    public sealed class ExceptionFormatter : ICustomFormatter
    {
        /// <summary>
        /// Text that separates sections.
        /// </summary>
        private const string TextSeparator = "=============================================";

        /// <summary>
        /// Initializes a new instance of the ExceptionFormatter class.
        /// </summary>
        public ExceptionFormatter()
        {
        }

        /// <summary>
        /// The format method
        /// </summary>
        /// <param name="format"> the string format</param>
        /// <param name="arg">the object that will be formatted
        /// The type is System.Exception</param> 
        /// <param name="formatProvider">the provider</param>
        /// <remarks> This formatter will produce the type, the public properties
        /// and the stack trace of the exception and each of its inner exceptions</remarks>
        /// <returns>the formatted text</returns>
        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if(arg == null)
                throw new ArgumentNullException("arg");

            // A non-exception argument returns null, which lets a caller fall back to other
            // formatting.
            Exception currentException = arg as Exception;
            
            // If the arg is not an exception
            // return a null
            if(currentException == null)
                return null;
                
            //---------------------------------------------------------------------
            // Iterate through the exception
            //---------------------------------------------------------------------
            StringBuilder textBuilder = new StringBuilder();

            int exceptionLevel = 1;
            textBuilder.AppendFormat("Exception...");
            	
            do
            {
                textBuilder.AppendFormat("{0}{0}{1}) Exception Information{0}{2}", 
                    Environment.NewLine,
                    exceptionLevel.ToString(formatProvider),
                    TextSeparator);

				// first of all:  Type
                textBuilder.AppendFormat("{0}Exception Type: {1}",
                    Environment.NewLine,currentException.GetType().FullName);

				// iterate over all the properties
                foreach(PropertyInfo member in currentException.GetType().GetProperties())
                {
                    // These properties are left out: the inner exception and stack trace get their
                    // own sections, and the others do not give single-line text.
                    if ((member.Name != "InnerException") &&
                        (member.Name != "StackTrace") &&
                        (member.Name != "TargetSite") &&
                        (member.Name != "DataDictionaryMessage") &&
						(member.Name != "Data") )
                    {
                        // Each property getter is called here and again below, so a getter that
                        // throws ends the whole format call.
                        if (member.GetValue(currentException, null) == null)
                        {
                            textBuilder.AppendFormat("{0}{1}: NULL",
                                Environment.NewLine,
                                member.Name);
                        }
                        else
                        {
                            textBuilder.AppendFormat("{0}{1}: {2}",
                                Environment.NewLine,
                                member.Name, member.GetValue(currentException, null));
                        }
                    }
                }

                if (currentException.StackTrace != null)
                {
                    textBuilder.AppendFormat("{0}{0}StackTrace Information{0}{1}", 
                        Environment.NewLine,
                        TextSeparator);
                    textBuilder.AppendFormat("{0}{1}",
                        Environment.NewLine, currentException.StackTrace);
                }

                // Following InnerException numbers each nested exception, from 1 for the
                // outermost.
                exceptionLevel++;
                currentException = currentException.InnerException;

            } while (currentException != null);
			textBuilder.AppendFormat("{0}",Environment.NewLine);

            return textBuilder.ToString();
        }
    }
}
