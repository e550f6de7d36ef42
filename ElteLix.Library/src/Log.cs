// The static Log facade; the LogImpl it hands every call to is in LogImpl.cs.
using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Globalization;
using System.Text;
using Microsoft.Win32;
using ElteLix.Library.Properties;

namespace ElteLix.Library
{
    /// <summary>
    /// Process-wide facade over a single LogImpl; every call shares the same settings.
    /// </summary>
    static public class Log
    {
        /// <summary>Debug level of routine detail messages (ReportDebug(Log.DetailMedium, ...)).</summary>
        public const int DetailMedium = 5;
        /// <summary>
        /// The one LogImpl behind the facade, created when the class is first used; every property
        /// and Report method below forwards to it, so a setting changed through any of them applies
        /// to all later calls in the process.
        /// </summary>
        private static LogImpl log = new LogImpl();
        /// <summary>
        /// Each property only reads or writes the matching member of the shared instance; the
        /// facade keeps no copy, so values set here are what LogImpl uses on its next call.
        /// </summary>
        public static int DebugLevel
        {
            get { return log.DebugLevel; }
            set { log.DebugLevel = value; }
        }
        public static bool Enabled
        {
            get { return log.Enabled; }
            set { log.Enabled = value; }
        }
        public static string FileName
        {
            get { return log.FileName; }
            set { log.FileName = value; }
        }
        public static int MaxFileSizeMB
        {
            get { return log.MaxFileSizeMB; }
            set { log.MaxFileSizeMB = value; }
        }
        public static bool OnlyErrorsToFile
        {
            get { return log.OnlyErrorsToFile; }
            set { log.OnlyErrorsToFile = value; }
        }
        public static bool ShowContext
        {
            get { return log.ShowContext; }
            set { log.ShowContext = value; }
        }
        public static string SourceName
        {
            get { return log.SourceName; }
            set { log.SourceName = value; }
        }
        public static string TimestampFormat
        {
            get { return log.TimestampFormat; }
            set { log.TimestampFormat = value; }
        }
        //----------------------------------------------------------------------------------------
        // PUBLIC METHODS
        //----------------------------------------------------------------------------------------
        public static void ReadConfig()
        {
            // Config reading is delegated whole to the shared instance, so what it loads replaces
            // the property values anyone set before.
            log.ReadConfig();
        }
        public static void ReadConfigFromRegistry(string regKey)
        {
            log.ReadConfigFromRegistry(regKey);
        }
        public static void ReportDebug(string logMessage)
        {
            log.ReportDebug(logMessage);
        }
        public static void ReportDebug(string format, params object[] args)
        {
            log.ReportDebug(format, args);
        }
        public static void ReportDebug(int level, string logMessage)
        {
            log.ReportDebug(level, logMessage);
        }
        public static void ReportDebug(int level, string format, params object[] args)
        {
            log.ReportDebug(level, format, args);
        }
        public static void ReportError(string logMessage)
        {
            log.ReportError(logMessage);
        }
        public static void ReportError(string format, params object[] args)
        {
            log.ReportError(format, args);
        }
        public static void ReportException(Exception exception)
        {
            log.ReportException(exception);
        }
        public static void ReportInfo(string logMessage)
        {
            log.ReportInfo(logMessage);
        }
        public static void ReportInfo(string format, params object[] args)
        {
            log.ReportInfo(format, args);
        }
        /// <summary>
        /// Event-id overloads build the final text with EventText and pass LogImpl one ready
        /// string, so LogImpl never sees the event id or the original args.
        /// </summary>
        public static void ReportInfo(int eventId, string logMessage)
        {
            // Here the params array is empty, so EventText uses logMessage verbatim and braces in
            // it cannot cause a FormatException.
            log.ReportInfo(EventText(eventId, logMessage));
        }
        public static void ReportInfo(int eventId, string format, params object[] args)
        {
            log.ReportInfo(EventText(eventId, format, args));
        }
        public static void ReportWarning(int eventId, string format, params object[] args)
        {
            log.ReportWarning(EventText(eventId, format, args));
        }
        public static void ReportError(int eventId, string format, params object[] args)
        {
            log.ReportError(EventText(eventId, format, args));
        }
        /// <summary>
        /// Produces two separate entries: first the error text with its event id, then the
        /// exception through ReportException, which carries no event id.
        /// </summary>
        public static void ReportError(int eventId, string logMessage, Exception exception)
        {
            log.ReportError(EventText(eventId, logMessage));
            log.ReportException(exception);
        }
        /// <summary>
        /// The event id is written before the message text, e.g. "[101523] Initialize".
        /// </summary>
        private static string EventText(int eventId, string format, params object[] args)
        {
            // Formatting happens only when args were given, so a plain message such as "a {b}" is
            // kept as is; with args the invariant culture keeps numbers and dates the same
            // whatever the thread culture is.
            var text = args.Length > 0 ? String.Format(CultureInfo.InvariantCulture, format, args) : format;
            // Example: eventId 7, format "Loaded {0}", args [3] gives "Loaded 3" and then "[7]
            // Loaded 3".
            return String.Format(CultureInfo.InvariantCulture, "[{0}] {1}", eventId, text);
        }
        public static void ReportWarning(string logMessage)
        {
            // Unlike the event-id overload above, these warning overloads pass the message and
            // args straight through with no prefix, leaving any formatting to LogImpl.
            log.ReportWarning(logMessage);
        }
        public static void ReportWarning(string format, params object[] args)
        {
            log.ReportWarning(format, args);
        }
    }
}
