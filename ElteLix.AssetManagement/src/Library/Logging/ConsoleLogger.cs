using System;

namespace ElteLix.AssetManagement.Library.Logging
{
    /// <summary>
    /// An implementation of a logger that writes messages to Console.
    /// </summary>
    public sealed class ConsoleLogger : FormattedLogger
    {
        /// <summary>
        /// Verbose messages are written only when includeVerbose is set, while errors and info are
        /// always written.
        /// </summary>
        public ConsoleLogger(string sourceName, bool includeVerbose)
        {
            SourceName = sourceName;
            IncludeVerbose = includeVerbose;
        }

        /// <summary>
        /// Log message
        /// </summary>
        /// <param name="messageType">Message Type</param>
        /// <param name="message">Message</param>
        protected override void Log(MessageType messageType, string message)
        {
            if (messageType != MessageType.Verbose || this.IncludeVerbose)
            {
                // Other message Types: Info, Error, are always logged.
                Console.WriteLine(message);
            }
        }
    }
}
