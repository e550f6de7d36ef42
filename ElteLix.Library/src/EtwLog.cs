namespace ElteLix.Library
{
using System;

/// <summary>
/// Handles the writing of entries into the log
/// </summary>
public static class EtwLog
{
    /// <summary>
    /// The underlying instance of the log class that will perform the actual work
    /// </summary>
    private static EtwLogImpl log = new EtwLogImpl();

    /// <summary>
    /// Gets or sets the debug level (0 for errors only, 9 for maximum verbosity).
    /// </summary>
    public static int DebugLevel
    {
        // Every member forwards to one shared EtwLogImpl, so settings changed here affect every
        // caller in the process.
        get { return log.DebugLevel; }
        // Negative values throw ArgumentOutOfRangeException. There is no upper bound, even though
        // 9 is documented as the most verbose level.
        set { log.DebugLevel = value; }
    }

    /// <summary>
    /// Gets or sets a value indicating whether logging is enabled.
    /// </summary>
    public static bool Enabled
    {
        get { return log.Enabled; }
        set { log.Enabled = value; }
    }

    /// <summary>
    /// Gets or sets the name of the file where log messages are written to.
    /// </summary>
    public static string FileName
    {
        get { return log.FileName; }
        // A null or empty name turns off file output; messages then go to ETW only.
        set { log.FileName = value; }
    }

    /// <summary>
    /// Gets or sets the maximum size of the log file (in megabytes).
    /// </summary>
    public static int MaxFileSizeMB
    {
        get { return log.MaxFileSizeMB; }
        // Zero or less means the file is never rolled over.
        set { log.MaxFileSizeMB = value; }
    }

    /// <summary>
    /// Gets or sets a value indicating whether or not to show only errors.
    /// </summary>
    /// <value>
    ///   <c>true</c> if should show only errors to file; otherwise, <c>false</c>.
    /// </value>
    public static bool OnlyErrorsToFile
    {
        get { return log.OnlyErrorsToFile; }
        // When true, only ReportError and ReportException entries reach the file. ETW still
        // receives every level.
        set { log.OnlyErrorsToFile = value; }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to write context information (PID, TID, timestamp) or not to the log.
    /// </summary>
    public static bool ShowContext
    {
        get { return log.ShowContext; }
        set { log.ShowContext = value; }
    }

    /// <summary>
    /// Gets or sets the source GUID.
    /// </summary>
    /// <value>The source GUID.</value>
    public static Guid SourceGuid
    {
        get { return log.SourceGuid; }
        set { log.SourceGuid = value; }
    }

    /// <summary>
    /// Gets or sets the name of the source for messages.
    /// </summary>
    public static string SourceName
    {
        get { return log.SourceName; }
        set { log.SourceName = value; }
    }

    /// <summary>
    /// Gets or sets the timestamp format.
    /// </summary>
    /// <value>The timestamp format.</value>
    public static string TimestampFormat
    {
        get { return log.TimestampFormat; }
        set { log.TimestampFormat = value; }
    }

    /// <summary>
    /// Reads the log configuration from the application configuration file.
    /// </summary>
    public static void ReadConfig()
    {
        // Only keys present in the configuration are applied; absent keys keep their current
        // values. Defaults are not restored first.
        log.ReadConfig();
    }

    /// <summary>
    /// Reads the log configuration from the Windows Registry.
    /// </summary>
    /// <param name="regKey">The Registry key where the log configuration resides.</param>
    public static void ReadConfigFromRegistry(string regKey)
    {
        // Resets every setting to its default before reading, so earlier settings do not survive
        // this call.
        log.ReadConfigFromRegistry(regKey);
    }

    /// <summary>
    /// Reports a debug message.
    /// </summary>
    /// <param name="logMessage">The message to log.</param>
    public static void ReportDebug(string logMessage)
    {
        // No level is given, so this is logged whenever logging is enabled, whatever DebugLevel
        // is.
        log.ReportDebug(logMessage);
    }

    /// <summary>
    /// Reports a debug message.
    /// </summary>
    /// <param name="format">The message format (compounded format).</param>
    /// <param name="args">The message arguments.</param>
    public static void ReportDebug(string format, params object[] args)
    {
        log.ReportDebug(format, args);
    }

    /// <summary>
    /// Reports a debug message for a debug level.
    /// </summary>
    /// <param name="level">The debug level for this message.</param>
    /// <param name="logMessage">The message to log.</param>
    public static void ReportDebug(int level, string logMessage)
    {
        // Logged only when level is less than or equal to DebugLevel. With the default level of 0,
        // only level 0 or below passes.
        log.ReportDebug(level, logMessage);
    }

    /// <summary>
    /// Reports a debug message for a debug level.
    /// </summary>
    /// <param name="level">The debug level for this message.</param>
    /// <param name="format">The message format (compounded format).</param>
    /// <param name="args">The message arguments.</param>
    public static void ReportDebug(int level, string format, params object[] args)
    {
        log.ReportDebug(level, format, args);
    }

    /// <summary>
    /// Reports an error message.
    /// </summary>
    /// <param name="logMessage">The message to log.</param>
    public static void ReportError(string logMessage)
    {
        log.ReportError(logMessage);
    }

    /// <summary>
    /// Reports an error message.
    /// </summary>
    /// <param name="format">The message format (compounded format).</param>
    /// <param name="args">The message arguments.</param>
    public static void ReportError(string format, params object[] args)
    {
        log.ReportError(format, args);
    }

    /// <summary>
    /// Reports an exception. It formats the exception information into the log.
    /// The information includes its type, message, stack trace, and inner exceptions (if any).
    /// </summary>
    /// <param name="exception">The exception to log.</param>
    public static void ReportException(Exception exception)
    {
        // A null exception is ignored.
        log.ReportException(exception);
    }

    /// <summary>
    /// Reports an informational message.
    /// </summary>
    /// <param name="logMessage">The message to log.</param>
    public static void ReportInfo(string logMessage)
    {
        log.ReportInfo(logMessage);
    }

    /// <summary>
    /// Reports an informational message.
    /// </summary>
    /// <param name="format">The message format (compounded format).</param>
    /// <param name="args">The message arguments.</param>
    public static void ReportInfo(string format, params object[] args)
    {
        log.ReportInfo(format, args);
    }

    /// <summary>
    /// Reports a warning message.
    /// </summary>
    /// <param name="logMessage">The message to log.</param>
    public static void ReportWarning(string logMessage)
    {
        log.ReportWarning(logMessage);
    }

    /// <summary>
    /// Reports a warning message.
    /// </summary>
    /// <param name="format">The message format (compounded format).</param>
    /// <param name="args">The message arguments.</param>
    public static void ReportWarning(string format, params object[] args)
    {
        log.ReportWarning(format, args);
    }
}
}
