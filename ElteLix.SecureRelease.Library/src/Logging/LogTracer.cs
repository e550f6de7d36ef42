/*
 * Sends every log call through one static ILogTracer, which can be replaced at run time. Selected
 * events are also written to the Windows event log. The static constructor installs a default
 * tracer before any call, so the Trace methods forward without null checks. TraceEvent writes to
 * the event log first and then copies the entry to the tracer, at error level when an exception is
 * given.
 */
using System;
using System.Diagnostics;
using ElteLix.SecureRelease.Contracts.SecureReleaseService;

namespace ElteLix.SecureRelease.Library.Logging
{
    public static class LogTracer
    {
        private const string EventLogSource = "ElteLix Secure Release Service";

        static LogTracer()
        {
            SetLogTracer(null);
        }

        public static void SetLogTracer(ILogTracer tracer)
        {
            // The old tracer is disabled before it is replaced. On the first call, from the static
            // constructor, the field is still null, so nothing is disabled.
            if (LogTracer.tracer != null)
            {
                LogTracer.tracer.Disable();
            }

            // A null argument falls back to a PSLogTracer. Configure runs on whichever tracer ends
            // up installed, including that default.
            LogTracer.tracer = tracer != null ? tracer : new PSLogTracer("SecureReleaseService");
            LogTracer.tracer.Configure();
        }

        public static void TraceEntry(LogComponent component, string entryFormat, params object[] args)
        {
            tracer.TraceEntry(component, entryFormat, args);
        }

        public static void TraceErrorEntry(LogComponent component, string entryFormat, params object[] args)
        {
            tracer.TraceErrorEntry(component, entryFormat, args);
        }

        public static void TraceErrorEntry(LogComponent component, Exception exception)
        {
            // An empty format is passed, so only the exception gives the entry its content.
            tracer.TraceErrorEntry(component, exception, String.Empty);
        }

        public static void TraceErrorEntry(LogComponent component, Exception exception, string entryFormat, params object[] args)
        {
            tracer.TraceErrorEntry(component, exception, entryFormat, args);
        }

        public static void TraceJobEntry(LogComponent component, Guid jobIdentifier, string entryFormat, params object[] args)
        {
            tracer.TraceJobEntry(component, jobIdentifier, entryFormat, args);
        }

        public static void TraceEvent(EventLogEntryType eventLogEntryType, LogComponent component, string entryFormat, params object[] args)
        {
            TraceEvent(eventLogEntryType, component, null, entryFormat, args);
        }

        public static void TraceEvent(
            EventLogEntryType eventLogEntryType, LogComponent component, Exception exception, string entryFormat, params object[] args)
        {
            // Make sure the event log source is created before trying to use it..
            if (!EventLog.SourceExists(EventLogSource))
            {
                // Passing a null log name registers the source under the Application log.
                EventLog.CreateEventSource(EventLogSource, null);
            }

            string entry = string.Format(entryFormat, args);

            // Check if we got an exception and include its info as needed..
            if (exception != null)
            {
                entry = string.Format("{0}; exception: '{1}'", entry, exception.Message); 
                // Any exception forces the type to Error. For example, a Warning passed with an
                // exception is written to the event log as an Error and then sent to
                // TraceErrorEntry.
                eventLogEntryType = EventLogEntryType.Error;
            }

            // Log this event to the Windows event log..
            EventLog.WriteEntry(EventLogSource, entry, eventLogEntryType);

            // Log this event to the regular logger for tracing.
            switch (eventLogEntryType)
            {
                case EventLogEntryType.Error:
                    if (exception != null)
                    {
                        // The tracer gets the original format, the arguments and the exception
                        // object, not the combined text built for the event log.
                        LogTracer.TraceErrorEntry(component, exception, entryFormat, args);
                    }
                    else
                    {
                        LogTracer.TraceErrorEntry(component, entryFormat, args);
                    }
                    break;

                default:
                    // Every type other than Error, such as Warning or Information, goes to the
                    // plain TraceEntry.
                    LogTracer.TraceEntry(component, entryFormat, args);
                    break;
            }
        }

        private static ILogTracer tracer;
    }
}
