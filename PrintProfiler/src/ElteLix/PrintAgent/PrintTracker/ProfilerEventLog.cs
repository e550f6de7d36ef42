using System;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.ComponentModel;
using ElteLix.Library;

namespace ElteLix.PrintAgent.PrintTracker
{
    /// <summary>
    /// Provides strictly typed access to the profiler event log.
    /// 
    /// This type only supports logging.  Application-oriented functionality should be avoided here.  For example,
    /// do not add methods or properties to read or clear logs.  Any Tracker-related log must be defensive such that
    /// no failure during logging results in an exception.
    /// </summary>
    internal static class ProfilerEventLog
    {
        // using a static readonly member instead of constant since the resource string is not a constant expression
        static readonly string logSourceName = Resources.SR.ProfilerLogSourceName;

        private static bool CheckSourceExists()
        {
            bool sourceExists = EventLog.SourceExists(logSourceName);
            if (!sourceExists)
            {
                Log.ReportError(
                    "[ProfilerEventLog.CheckSourceExists] The profiler event log source '{0}' does not exist.", 
                    logSourceName);
            }
            return sourceExists;
        }

        /// <summary>
        /// Writes an entry to the event log.
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="type">Event type to log.</param>
        /// <exception cref="InvalidOperationException">If the event type is not supported.</exception>
        public static void WriteEntry(string message, EventLogEntryType type)
        {
            // mirror the event to the logs if it is enabled
            switch (type)
            {
                case EventLogEntryType.Error:
                    Log.ReportError("[ProfilerEventLog.WriteEntry] Logging error: {0}", message);
                    break;
                case EventLogEntryType.Information:
                    Log.ReportInfo("[ProfilerEventLog.WriteEntry] Logging information: {0}", message);
                    break;
                case EventLogEntryType.Warning:
                    Log.ReportWarning("[ProfilerEventLog.WriteEntry] Logging warning: {0}", message);
                    break;
                default:
                    #region Contract

                    // Only Error, Information and Warning are accepted. Any other type throws
                    // before anything is written to the event log.
                    throw new InvalidOperationException();

                    #endregion
            }

            // When the source is missing, the entry is written only to the agent log, without an
            // exception.
            try
            {
                if (CheckSourceExists())
                {
                    // write the event
                    EventLog.WriteEntry(logSourceName, message, type);
                }
            }
            catch (Win32Exception exception)
            {
                // log this as well
                Log.ReportError(
                    "[ProfilerEventLog.WriteEntry] A Windows error occurred while attempting to log to the profiler event log: {0}", 
                    exception.Message);

                Log.ReportException(exception);
            }
            catch (Exception exception)
            {
                // log this as well
                Log.ReportError(
                    "[ProfilerEventLog.WriteEntry] An error occurred while attempting to log to the profiler event log: {0}", 
                    exception.Message);

                Log.ReportException(exception);
            }
        }
    }
}
