namespace ElteLix.Library
{
using System;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using ElteLix.Library.NTrace;
using ElteLix.Library.Properties;

/// <summary>
/// Handles the writing of entries into the log.
/// </summary>
internal sealed class EtwLogImpl
{
    /// <summary>
    /// Events provider for ETW
    /// </summary>
    internal static readonly EtwProvider provider = new EtwProvider(new Guid("{631C77D2-38E8-4c5b-A994-B9857D69EC63}"));

    /// <summary>
    /// Type of logged message
    /// </summary>
    private enum MessageType
    {
        Error,
        Warning,
        Info,
        Debug
    }

    /// <summary>
    /// Reference timestamp format
    /// </summary>
    private const string DefaultTimestampFormat = "yyyy/MM/dd HH:mm:ss";

    /// <summary>
    /// The debug level (0 for errors only, 9 for maximum verbosity).
    /// </summary>
    private int debugLevel;

    /// <summary>
    /// A value indicating whether logging is enabled.
    /// </summary>
    private bool enabled;

    /// <summary>
    /// The name of the file associated with the log.
    /// </summary>
    private string fileName;

    /// <summary>
    /// The maximum size of the log file (in megabytes)
    /// </summary>
    private int maxFileSizeMB;

    /// <summary>
    /// A value indicating whether or not to log only errors
    /// </summary>
    private bool onlyErrorsToFile;

    /// <summary>
    /// A value indicating whether to show context information in output.
    /// </summary>
    private bool showContext;

    /// <summary>
    /// The source GUID
    /// </summary>
    private Guid sourceGuid = Guid.Empty;

    /// <summary>
    /// The source of the events to report.
    /// </summary>
    private string sourceName;

    /// <summary>
    /// The timestamp format used for log events
    /// </summary>
    private string timestampFormat;

    /// <summary>
    /// Initializes a new instance of the EtwLogImpl class.
    /// </summary>
    public EtwLogImpl()
    {
        this.SetDefaultConfig();
    }

    /// <summary>
    /// Gets or sets the debug level (0 for errors only, 9 for maximum verbosity).
    /// </summary>
    public int DebugLevel
    {
        get
        {
            return this.debugLevel;
        }
        set
        {
            if (value < 0)
            {
                // Rejects negative levels; any non-negative value is accepted.
                throw new ArgumentOutOfRangeException("DebugLevel", value, SR.ArgumentMustBeGreaterThanOrEqualToZero);
            }
            this.debugLevel = value;
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether logging is enabled.
    /// </summary>
    public bool Enabled
    {
        get
        {
            return this.enabled;
        }
        set
        {
            this.enabled = value;
        }
    }

    /// <summary>
    /// Gets or sets the name of the file where log messages are written to.
    /// </summary>
    public string FileName
    {
        get
        {
            return this.fileName;
        }
        set
        {
            this.fileName = value;
        }
    }

    /// <summary>
    /// Gets or sets the maximum size of the log file (in megabytes).
    /// </summary>
    public int MaxFileSizeMB
    {
        get
        {
            return this.maxFileSizeMB;
        }
        set
        {
            this.maxFileSizeMB = value;
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether or not to show only errors.
    /// </summary>
    /// <value>
    ///   <c>true</c> if should show only errors to file; otherwise, <c>false</c>.
    /// </value>
    public bool OnlyErrorsToFile
    {
        get
        {
            return this.onlyErrorsToFile;
        }
        set
        {
            this.onlyErrorsToFile = value;
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to write context information (PID, TID, timestamp) or not to the log.
    /// </summary>
    public bool ShowContext
    {
        get
        {
            return this.showContext;
        }
        set
        {
            this.showContext = value;
        }
    }

    /// <summary>
    /// Gets or sets the source GUID.
    /// </summary>
    /// <value>The source GUID.</value>
    public Guid SourceGuid
    {
        get
        {
            return this.sourceGuid;
        }
        set
        {
            this.sourceGuid = value;
        }
    }

    /// <summary>
    /// Gets or sets the name of the source for messages.
    /// </summary>
    public string SourceName
    {
        get
        {
            return this.sourceName;
        }
        set
        {
            this.sourceName = value;
        }
    }

    /// <summary>
    /// Gets or sets the timestamp format.
    /// </summary>
    /// <value>The timestamp format.</value>
    public string TimestampFormat
    {
        get
        {
            return this.timestampFormat;
        }
        set
        {
            this.timestampFormat = value;
        }
    }

    /// <summary>
    /// Reads the log configuration from the application configuration file.
    /// </summary>
    public void ReadConfig()
    {
        AppSettingsReader reader = new AppSettingsReader();

        try
        {
            // A missing key is ignored and the current value is kept.
            this.debugLevel = (int)reader.GetValue("ElteLix.Library.Log.DebugLevel", typeof(int));
        }
        catch (InvalidOperationException)
        {
            // the key isn't present in the configuration, ignoring
        }

        try
        {
            this.enabled = (bool)reader.GetValue("ElteLix.Library.Log.Enabled", typeof(bool));
        }
        catch (InvalidOperationException)
        {
            // the key isn't present in the configuration, ignoring
        }

        try
        {
            this.fileName = (string)reader.GetValue("ElteLix.Library.Log.FileName", typeof(string));
        }
        catch (InvalidOperationException)
        {
            // the key isn't present in the configuration, ignoring
        }

        try
        {
            this.maxFileSizeMB = (int)reader.GetValue("ElteLix.Library.Log.MaxFileSizeMB", typeof(int));
        }
        catch (InvalidOperationException)
        {
            // the key isn't present in the configuration, ignoring
        }

        try
        {
            this.onlyErrorsToFile = (bool)reader.GetValue("ElteLix.Library.Log.OnlyErrorsToFile", typeof(bool));
        }
        catch (InvalidOperationException)
        {
            // the key isn't present in the configuration, ignoring
        }

        try
        {
            this.showContext = (bool)reader.GetValue("ElteLix.Library.Log.ShowContext", typeof(bool));
        }
        catch (InvalidOperationException)
        {
            // the key isn't present in the configuration, ignoring
        }

        try
        {
            this.sourceName = (string)reader.GetValue("ElteLix.Library.Log.SourceName", typeof(string));
        }
        catch (InvalidOperationException)
        {
            // the key isn't present in the configuration, ignoring
        }

        try
        {
            this.timestampFormat = (string)reader.GetValue("ElteLix.Library.Log.TimestampFormat", typeof(string));
        }
        catch (InvalidOperationException)
        {
            // the key isn't present in the configuration, ignoring
        }
    }

    /// <summary>
    /// Reads the log configuration from the Windows Registry.
    /// </summary>
    /// <param name="regKey">The Registry key where the log configuration resides.</param>
    public void ReadConfigFromRegistry(string regKey)
    {
        // Defaults first, so values from an earlier ReadConfig or property set are discarded.
        this.SetDefaultConfig();
        // try to obtain log info from registry
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regKey))
            {
                if (key != null)
                {
                    object attr = key.GetValue("Enabled");

                    if (attr != null)
                    {
                        // The registry value is expected to be a DWORD; any non-zero value means
                        // true. A value of another type fails the cast, which goes to the catch
                        // below. Settings read before that point stay applied.
                        this.enabled = Convert.ToBoolean((int)attr);
                    }

                    attr = key.GetValue("SourceName");
                    if (attr != null)
                    {
                        this.sourceName = (string)attr;
                    }

                    attr = key.GetValue("FileName");
                    if (attr == null)
                    {
                        // Logged with the settings read so far, so Enabled from the registry
                        // already decides whether this appears.
                        this.ReportInfo("[LogImpl.ReadConfigFromRegistry] No log file name configured.");
                    }
                    else
                    {
                        this.fileName = (string)attr;
                    }

                    attr = key.GetValue("MaxFileSize");
                    if (attr == null)
                    {
                        this.ReportInfo("[LogImpl.ReadConfigFromRegistry] No log file max size configured.");
                    }
                    else
                    {
                        // The value is in megabytes, matching MaxFileSizeMB.
                        this.maxFileSizeMB = (int)attr;
                    }

                    attr = key.GetValue("Level");
                    if (attr == null)
                    {
                        this.ReportInfo("[LogImpl.ReadConfigFromRegistry] No debug level configured.");
                    }
                    else
                    {
                        this.debugLevel = (int)attr;
                    }

                    attr = key.GetValue("OnlyErrorsToFile");
                    if (attr != null)
                    {
                        this.onlyErrorsToFile = Convert.ToBoolean((int)attr);
                    }
                }
                else
                {
                    this.ReportInfo("[LogImpl.ReadConfigFromRegistry] No log configured in registry, using defaults.");
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown, so the caller continues with whatever configuration
            // was reached.
            this.ReportError("[LogImpl.ReadConfigFromRegistry] Read log config from registry failed. {0}", ex.Message);
        }
    }

    /// <summary>
    /// Reports a debug message.
    /// </summary>
    /// <param name="logMessage">The message to log.</param>
    public void ReportDebug(string logMessage)
    {
        if (this.enabled)
        {
            this.ReportMessage(MessageType.Debug, logMessage);
        }
    }

    /// <summary>
    /// Reports a debug message.
    /// </summary>
    /// <param name="format">The message format (compounded format).</param>
    /// <param name="args">The message arguments.</param>
    public void ReportDebug(string format, params object[] args)
    {
        if (this.enabled)
        {
            this.ReportMessage(MessageType.Debug, format, args);
        }
    }

    /// <summary>
    /// Reports a debug message for a debug level.
    /// </summary>
    /// <param name="level">The debug level for this message.</param>
    /// <param name="logMessage">The message to log.</param>
    public void ReportDebug(int level, string logMessage)
    {
        // Both conditions must hold: logging enabled and the message level within DebugLevel.
        if (this.enabled && level <= this.debugLevel)
        {
            this.ReportMessage(MessageType.Debug, logMessage);
        }
    }

    /// <summary>
    /// Reports a debug message for a debug level.
    /// </summary>
    /// <param name="level">The debug level for this message.</param>
    /// <param name="format">The message format (compounded format).</param>
    /// <param name="args">The message arguments.</param>
    public void ReportDebug(int level, string format, params object[] args)
    {
        if (this.enabled && level <= this.debugLevel)
        {
            this.ReportMessage(MessageType.Debug, format, args);
        }
    }

    /// <summary>
    /// Reports an error message.
    /// </summary>
    /// <param name="logMessage">The message to log.</param>
    public void ReportError(string logMessage)
    {
        if (this.enabled)
        {
            this.ReportMessage(MessageType.Error, logMessage);
        }
    }

    /// <summary>
    /// Reports an error message.
    /// </summary>
    /// <param name="format">The message format (compounded format).</param>
    /// <param name="args">The message arguments.</param>
    public void ReportError(string format, params object[] args)
    {
        if (this.enabled)
        {
            this.ReportMessage(MessageType.Error, format, args);
        }
    }

    /// <summary>
    /// Reports an exception. It formats the exception information into the log.
    /// The information includes its type, message, stack trace, and inner exceptions (if any).
    /// </summary>
    /// <param name="exception">The exception to log.</param>
    public void ReportException(Exception exception)
    {
        if (!this.enabled || (exception == null))
        {
            return;
        }

        ExceptionFormatter formatter = new ExceptionFormatter();
        // Uses a fixed culture so exception text does not depend on the thread culture. Passing
        // the text as an argument to "{0}" keeps braces in it from being parsed as format items.
        this.ReportError("{0}", formatter.Format(string.Empty, exception, new CultureInfo(1033, false)));
    }

    /// <summary>
    /// Reports an informational message.
    /// </summary>
    /// <param name="logMessage">The message to log.</param>
    public void ReportInfo(string logMessage)
    {
        if (this.enabled)
        {
            this.ReportMessage(MessageType.Info, logMessage);
        }
    }

    /// <summary>
    /// Reports an informational message.
    /// </summary>
    /// <param name="format">The message format (compounded format).</param>
    /// <param name="args">The message arguments.</param>
    public void ReportInfo(string format, params object[] args)
    {
        if (this.enabled)
        {
            this.ReportMessage(MessageType.Info, format, args);
        }
    }

    /// <summary>
    /// Reports a warning message.
    /// </summary>
    /// <param name="logMessage">The message to log.</param>
    public void ReportWarning(string logMessage)
    {
        if (this.enabled)
        {
            this.ReportMessage(MessageType.Warning, logMessage);
        }
    }

    /// <summary>
    /// Reports a warning message.
    /// </summary>
    /// <param name="format">The message format (compounded format).</param>
    /// <param name="args">The message arguments.</param>
    public void ReportWarning(string format, params object[] args)
    {
        if (this.enabled)
        {
            this.ReportMessage(MessageType.Warning, format, args);
        }
    }

    /// <summary>
    /// Logs a message to file.
    /// </summary>
    /// <param name="logMessage">The log message.</param>
    private void LogToFile(string logMessage)
    {
        // The ".lck" file next to the log serializes writers, including those in other processes,
        // across the append and the rollover.
        using (FileLock fileLock = new FileLock(this.fileName + ".lck"))
        {
            fileLock.Lock(-1);

            long size;

            // Open the file for writing
            using (FileStream fileStream = File.Open(this.fileName, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                // write the message to file
                using (StreamWriter writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(logMessage);
                    writer.Flush();
                    // Read after Flush, so the position counts this line too.
                    size = fileStream.Position;
                }
            }

            // check against the maximum size
            if (this.maxFileSizeMB > 0)
            {
                // The limit is in megabytes; for example, 10 gives 10 * 1024 * 1024 = 10,485,760
                // bytes. The check runs after writing, so the line that crosses the limit goes
                // into the backup.
                if (size >= (long)this.maxFileSizeMB * 1024 * 1024)
                {
                    // Deleted first because File.Move fails when the destination exists. Only one
                    // backup is kept; the previous one is lost.
                    File.Delete(this.fileName + ".bak");
                    File.Move(this.fileName, this.fileName + ".bak");
                }
            }
        }
    }

    /// <summary>
    /// Reports a message.
    /// </summary>
    /// <param name="messageType">Type of the message being logged.</param>
    /// <param name="format">The message format.</param>
    /// <param name="args">The message arguments.</param>
    private void ReportMessage(MessageType messageType, string format, params object[] args)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        StringBuilder completeMessage = new StringBuilder(256);

        // The prefix looks like "[<time> P1A4 T007 e source] ". PID and TID are hexadecimal with
        // at least 3 digits, and the type is the lowercased first letter: e, w, i or d.
        if (this.showContext)
        {
            // [time PID TID type source]
            completeMessage.AppendFormat(culture, "[{0} P{1:X3} T{2:X3} {3}", DateTime.UtcNow.ToLocalTime().ToString(this.timestampFormat, culture), Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId, char.ToLower(messageType.ToString()[0], culture));
            // The source name is left out when it is empty.
            if (this.sourceName.Length > 0)
            {
                completeMessage.Append(" ");
                completeMessage.Append(this.sourceName);
            }
            completeMessage.Append("] ");
        }

        // Without arguments the text is appended verbatim, so braces in it need no escaping.
        if (args.Length > 0)
        {
            try
            {
                completeMessage.AppendFormat(culture, format, args);
            }
            catch (FormatException ex)
            {
                // A bad format is reported as a separate error. This entry is still written with
                // whatever had been appended before the failure.
                this.ReportError("[Log.ReportMessage] Format error on '{0}': {1}", format, ex.Message);
            }
        }
        else
        {
            completeMessage.Append(format);
        }

        string completeMessageS = completeMessage.ToString();

        // write to ETW
        try
        {
            // ETW is written first. If it throws, the file write is skipped.
            this.WriteToEtw(completeMessageS);
            // write to file
            if (this.ShouldLogToFile(messageType))
            {
                this.LogToFile(completeMessageS);
            }
        }
        catch (Exception)
        {
            // there's no way to report errors from the logging subsystem, as we would create an infinite loop
        }
    }

    /// <summary>
    /// Sets the default configuration.
    /// </summary>
    private void SetDefaultConfig()
    {
        // Defaults: enabled, context shown, no source name, no file, level 0, no size limit, all
        // levels to file.
        this.enabled = true;

        this.showContext = true;
        this.sourceName = string.Empty;

        this.fileName = string.Empty;
        this.debugLevel = 0;
        this.maxFileSizeMB = 0;
        this.onlyErrorsToFile = false;

        this.timestampFormat = DefaultTimestampFormat;
    }

    /// <summary>
    /// Determines whether the specified message type should be written to the log file.
    /// </summary>
    /// <param name="messageType">Type of the message.</param>
    /// <returns>
    ///   <c>true</c> if the message type should be logged to the file; otherwise, <c>false</c>.
    /// </returns>
    private bool ShouldLogToFile(MessageType messageType)
    {
        // A file is written only when a name is set, and when OnlyErrorsToFile is on, only for
        // errors.
        return !string.IsNullOrEmpty(this.fileName) && (!this.onlyErrorsToFile || (messageType == MessageType.Error));
    }

    /// <summary>
    /// Writes the message to etw.
    /// </summary>
    /// <param name="Message">The message.</param>
    [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "The double using is just for safety")]
    private void WriteToEtw(string Message)
    {
        try
        {
            // The XML is built only when an ETW session has enabled the provider.
            if (provider.Enabled)
            {
                var sw = new StringBuilder();
                using (
                    var xw = XmlWriter.Create(sw)
                    )
                {
                    xw.WriteStartDocument();
                    xw.WriteStartElement("Event");
                    xw.WriteStartAttribute("version");
                    xw.WriteString("1.0");
                    xw.WriteEndAttribute();
                    xw.WriteStartAttribute("source");
                    // Reads the SourceName property. XmlWriter escapes markup characters in the
                    // name and in the message.
                    xw.WriteString(SourceName);
                    xw.WriteEndAttribute();
                    xw.WriteString(Message);
                    xw.WriteEndElement();
                    xw.WriteEndDocument();
                    xw.Flush();
                    xw.Close();
                }
                Message = sw.ToString();
                // Uses SourceGuid, which is Guid.Empty unless it has been set.
                provider.Trace(SourceGuid, Message);
            }
        }
        catch (Exception ex)
        {
            // When the ETW write fails, the message and the failure go to System.Diagnostics.Trace
            // instead, so nothing propagates.
            Trace.WriteLine(Message);
            ExceptionFormatter formatter = new ExceptionFormatter();
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}", formatter.Format(string.Empty, ex, new CultureInfo(1033, false))));
        }
    }
}
}
