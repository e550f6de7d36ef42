using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace ElteLix.PrintAgent.Logging
{
    /// <summary>
    /// This implementation of <see cref="ILogger"/> handles the formatting of the output.
    /// It should be inherited by other implementations to target a specific type of logging device.
    /// </summary>
    public abstract class FormattedLogger : ILogger
    {
        /// <summary>
        /// Receives a fully formatted line; implementations only need to store it.
        /// </summary>
        protected abstract void Log(MessageType messageType, string message);

        #region ILogger Implementation

        /// <summary>
        /// Logs an error message to the log file with a specified message type.
        /// </summary>
        /// <param name="messageFormat">the message format</param>
        /// <param name="args">the message's parameters</param>
        public void LogError(string messageFormat, params object[] args)
        {
            LogError(null, messageFormat, args);
        }

        /// <summary>
        /// Logs an error message to the log file with a specified message type.
        /// </summary>
        /// <param name="exception">The exception related to the error</param>
        /// <param name="messageFormat">the message format</param>
        /// <param name="args">the message's parameters</param>
        public void LogError(Exception exception, string messageFormat, params object[] args)
        {
            var messageType = MessageType.Error;

            // With an empty format and an exception, only the exception block is logged.
            if (!string.IsNullOrEmpty(messageFormat))
                Log(messageType, FormatMessage(messageType, messageFormat, args));

            if (exception != null)
            {
                // The exception dump gets the same header, so its first line starts on the header
                // line.
                Log(messageType, FormatMessage(messageType, ExceptionFormatter.Instance.Format(string.Empty, exception, CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Logs an warning message to the log file with a specified message type.
        /// </summary>
        /// <param name="messageFormat">the message format</param>
        /// <param name="args">the message's parameters</param>
        public void LogWarning(string messageFormat, params object[] args)
        {
            Log(MessageType.Warning, FormatMessage(MessageType.Warning, messageFormat, args));
        }

        /// <summary>
        /// Logs an info message to the log file with a specified message type.
        /// </summary>
        /// <param name="messageFormat">the message format</param>
        /// <param name="args">the message's parameters</param>
        public void Log(string messageFormat, params object[] args)
        {
            var messageType = MessageType.Info;
            Log(messageType, FormatMessage(messageType, messageFormat, args));
        }

        /// <summary>
        /// Logs an verbose message to the log file with a specified message type.
        /// </summary>
        /// <param name="messageFormat">the message format</param>
        /// <param name="args">the message's parameters</param>
        public void LogVerbose(string messageFormat, params object[] args)
        {
            if (!IncludeVerbose) return;

            var messageType = MessageType.Verbose;
            Log(messageType, FormatMessage(messageType, messageFormat, args));
        }

        /// <summary>
        /// A value indicating whether verbose output should appear in the log.
        /// </summary>
        public bool IncludeVerbose { get; set; }

        /// <summary>
        /// The name associated with this log.
        /// </summary>
        public string SourceName { get; protected set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        protected FormattedLogger()
        {
            IncludeVerbose = false;
        }

        #endregion // ILogger Implementation

        #region Helper Methods

        /// <summary>
        /// Prefixes each message, e.g. "[yyyy/MM/dd HH:mm:ss.fff P01F D001 T00A i Agent] ". The
        /// process, app domain and thread ids are in hex with at least three digits, followed by
        /// the message type's first letter in lower case.
        /// </summary>
        private string FormatMessage(MessageType messageType, string messageFormat, params object[] args)
        {
            var culture = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(256);
            sb.AppendFormat(culture, "[{0} P{1:X3} D{2:X3} T{3:X3} {4} {5}] ",
                DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", culture),
                Process.GetCurrentProcess().Id,
                AppDomain.CurrentDomain.Id,
                Thread.CurrentThread.ManagedThreadId,
                char.ToLower(messageType.ToString()[0], culture),
                SourceName);

            // Without args the format is appended as is, so braces in plain text need no escaping.
            if (args.Length == 0)
            {
                sb.Append(messageFormat);            
                return sb.ToString();
            }

            try
            {
                // The invariant culture keeps numbers and dates in messages the same on every
                // machine.
                sb.AppendFormat(culture, messageFormat, args);
            }
            catch (FormatException format)
            {
                // The format used for this report is valid, so reporting the error does not
                // recurse.
                LogError("[FormattedLogger.FormatMessage] Format error on '{0}': {1}", messageFormat, format.Message);
            }

            return sb.ToString();
        }

        protected enum MessageType
        {
            Error,
            Warning,
            Info,
            Verbose
        }
        #endregion // Helper Methods
    }
}
