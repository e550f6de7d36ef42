/*
 * Turns log calls into single text lines with a common header and hands them to the subclass's Log
 * method for writing. The public methods choose the message type, format the text through
 * FormatMessage and call Log. Error calls may write a second line holding a formatted exception.
 * Verbose calls are dropped early when IncludeVerbose is off.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace ElteLix.AssetManagement.Library.Logging
{
    /// <summary>
    /// Abstract class that packages a message and basic formatting information.
    /// </summary>
    public abstract class FormattedLogger : ILogger
    {
        /// <summary>
        /// Gets or sets whether the logger should include verbose messages.
        /// </summary>
        public bool IncludeVerbose { get; set; }

        /// <summary>
        /// Gets the description of source of messages
        /// </summary>
        public string SourceName { get; protected set; }

        /// <summary>
        /// Used to format message.
        /// </summary>
        private string FormatMessage(MessageType messageType, string messageFormat, params object[] args)
        {
            var culture = CultureInfo.InvariantCulture;
            var messageBuilder = new StringBuilder(256);

            // Header fields are the local time to milliseconds, then the process, AppDomain and
            // thread ids as at least three hex digits, then the first letter of the type in lower
            // case. Process id 4660 prints as P1234 and thread 10 as T00A.
            messageBuilder.AppendFormat(culture, "[{0} P{1:X3} D{2:X3} T{3:X3} {4} {5}] [AM] ",
                DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", culture),
                Process.GetCurrentProcess().Id,
                AppDomain.CurrentDomain.Id,
                Thread.CurrentThread.ManagedThreadId,
                Char.ToLower(messageType.ToString()[0], culture),
                SourceName);

            // Without arguments the text is appended literally, so braces in it, such as those in
            // formatted exception text, are never parsed.
            if (args.Length > 0)
            {
                try
                {
                    // A bad format string is reported as a separate error line instead of being
                    // thrown; that inner call uses its own valid pattern, so it does not recurse
                    // again.
                    messageBuilder.AppendFormat(culture, messageFormat, args);
                }
                catch (FormatException ex)
                {
                    // Make sure to not throw or throw recursively
                    LogError("[FormattedLogger.FormatMessage] Format error on '{0}': {1}", messageFormat, ex.Message);
                }
            }
            else
            {
                messageBuilder.Append(messageFormat);
            }

            return messageBuilder.ToString();
        }

        protected abstract void Log(MessageType messageType, string message);

        /// <summary>
        /// Log error message.
        /// </summary>
        public void LogError(string messageFormat, params object[] args)
        {
            this.LogError(null, messageFormat, args);
        }

        /// <summary>
        /// Log detailed exception.
        /// </summary>
        public void LogError(Exception exception, string messageFormat, params object[] args)
        {
            MessageType messageType = MessageType.Error;

            // The message and the exception are logged as two separate lines, and each is skipped
            // when missing, so a call with neither writes nothing.
            if (!String.IsNullOrEmpty(messageFormat))
            {
                Log(messageType, FormatMessage(messageType, messageFormat, args));
            }

            if (exception != null)
            {
                ExceptionFormatter exceptionFormatter = new ExceptionFormatter();
                // The formatted exception is passed as the format with no arguments, so it is
                // appended literally after the header.
                Log(messageType, FormatMessage(messageType, exceptionFormatter.Format(String.Empty, exception, CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Log information.
        /// </summary>
        public void Log(string messageFormat, params object[] args)
        {
            MessageType messageType = MessageType.Info;
            Log(messageType, FormatMessage(messageType, messageFormat, args));
        }

        /// <summary>
        /// Log verbose.
        /// </summary>
        public void LogVerbose(string messageFormat, params object[] args)
        {
            // Checked before formatting, so disabled verbose calls do no formatting work.
            if (this.IncludeVerbose)
            {
                MessageType messageType = MessageType.Verbose;
                Log(messageType, FormatMessage(messageType, messageFormat, args));
            }
        }

        /// <summary>
        /// Message type
        /// </summary>
        protected enum MessageType
        {
            /// <summary>
            /// The names matter because their first letters, e, i and v, appear in the header.
            /// </summary>
            Error,
            Info,
            Verbose,
        }
    }
}
