using System.Diagnostics;

namespace ElteLix.AssetManagement.Library.Logging
{
    /// <summary>
    /// An implementation of a logger that writes messages to System.Diagnostics.Trace.
    /// </summary>
    public sealed class TraceLogger : FormattedLogger
    {
        #region Constructors

        /// <summary>
        /// Only this overload turns on Trace.AutoFlush. That setting is process-wide and stays on
        /// after construction.
        /// </summary>
        public TraceLogger(string sourceName)
        {
            this.SourceName = sourceName;
            this.IncludeVerbose = false;
            Trace.AutoFlush = true;
        }

        /// <summary>
        /// Leaves Trace.AutoFlush unchanged, unlike the single-argument overload.
        /// </summary>
        public TraceLogger(string sourceName, bool includeVerbose)
        {
            this.SourceName = sourceName;
            this.IncludeVerbose = includeVerbose;
        }

        #endregion Constructors

        #region Overrides

        protected override void Log(MessageType messageType, string message)
        {
            if (messageType != MessageType.Verbose || this.IncludeVerbose)
            {
                // Other message Types: Info, Error, are always logged.
                Trace.WriteLine(message);
            }
        }

        #endregion Overrides
    }
}
