using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Configuration;
using System.IO;
using Microsoft.Win32;
using System.Globalization;

namespace ElteLix.Library
{
    /// <summary>
    /// Provides core logging logic.  
    /// </summary>
    internal sealed class LogImpl
    {
        // Constants .............................................................................

        private const string DefaultTimestampFormat = "yyyy/MM/dd HH:mm:ss";

        // Data Members ..........................................................................

        private int  debugLevel;

        private bool enabled;
	
        private string fileName;

        private int maxFileSizeMB;
	
        private bool onlyErrorsToFile;
	
        private bool showContext;

        private string sourceName;

        private string timestampFormat;

        // Instantiation ........................................................................ 

        /// <summary>
        /// Class constructor to set up any required data items for logging.
        /// </summary>
        public LogImpl()
        {
            SetDefaultConfig();
        }

        // Public Properties  ................................................................... 

        /// <summary>
        /// Value used by the CSRuntime Log class to set what level of Debug messages are output.
        /// A greater value will output more Debug messages.
        /// </summary>
        public int DebugLevel
        {
            get
            {
                return debugLevel;
            }

            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("DebugLevel", value, Properties.SR.ArgumentMustBeGreaterThanOrEqualToZero);
                }

                debugLevel = value;
            }
        }

        /// <summary>
        /// Enable or Disable all logging for the Log class.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return enabled;
            }

            set
            {
                enabled = value;
            }
        }

        /// <summary>
        /// String providing a fully qualified file name for log messages.
        /// If set, each message will be output to this file.
        /// If set to string.empty, no output will be generated for the file.
        /// </summary>
        public string FileName
        {
            get
            {
                return fileName;
            }

            set
            {
                fileName = value;
            }
        }

        /// <summary>
        /// Integer used to set the approximate maximum size (in Mbytes) for a log file. Once the log
        /// file is larger than this value, it is closed, renamed with the extension '.bak'
        /// and a new log file with the name FileName is created.
        /// Set this to zero (0) if you wish to have an unlimited log file size.
        /// </summary>
        public int MaxFileSizeMB
        {
            get
            {
                return maxFileSizeMB;
            }

            set
            {
                maxFileSizeMB = value;
            }
        }

        /// <summary>
        /// Boolean used to control if only Error messages are logged to the Log file. By selecting this, all warning level 
        /// and lower messages will only be displayed to the Output window only. This is particularly useful for log what the 
        /// original cause of a problem was, if other error are generated because of the initial cause.
        /// </summary>
        public bool OnlyErrorsToFile
        {
            get
            {
                return onlyErrorsToFile;
            }

            set
            {
                onlyErrorsToFile = value;
            }
        }

        /// <summary>
        /// Boolean used to control if context information (like timestamp and message level) is shown before log messages.
        /// </summary>
        public bool ShowContext
        {
            get
            {
                return showContext;
            }

            set
            {
                showContext = value;
            }
        }

        /// <summary>
        /// A string identifying the source of the log message. Often a log file is keyed to the daemon or application name.
        /// </summary>
        public string SourceName
        {
            get
            {
                return sourceName;
            }

            set
            {
                sourceName = value;
            }
        }

        /// <summary>
        /// Format used to output the system timestamp.
        /// Set this to string.empty if you do not want the timestamp echoed with your log message.
        /// </summary>
        public string TimestampFormat
        {
            get
            {
                return timestampFormat;
            }

            set
            {
                timestampFormat = value;
            }
        }

        // Public Methods ........................................................................ 
        #region (pragma warning disable callout) Public Methods 
        #pragma warning disable 1591

        /// <summary>
        /// Read log configuration from the application or service's config file.
        /// </summary>
        public void ReadConfig()
        {
            var appSettings = new AppSettingsReader();

            try
            {
                debugLevel = (int)appSettings.GetValue("ElteLix.Library.Log.DebugLevel", typeof(int));
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                enabled = (bool)appSettings.GetValue("ElteLix.Library.Log.Enabled", typeof(bool));
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                fileName = (string)appSettings.GetValue("ElteLix.Library.Log.FileName", typeof(string));
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                maxFileSizeMB = (int)appSettings.GetValue("ElteLix.Library.Log.MaxFileSizeMB", typeof(int));
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                onlyErrorsToFile = (bool)appSettings.GetValue("ElteLix.Library.Log.OnlyErrorsToFile", typeof(bool));
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                showContext = (bool)appSettings.GetValue("ElteLix.Library.Log.ShowContext", typeof(bool));
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                sourceName = (string)appSettings.GetValue("ElteLix.Library.Log.SourceName", typeof(string));
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                timestampFormat = (string)appSettings.GetValue("ElteLix.Library.Log.TimestampFormat", typeof(string));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Read log configuration from the Windows registry
        /// </summary>
        /// <param name="regKey">name of registry key where the log configuration resides.</param>
        public void ReadConfigFromRegistry(string regKey)
        {
            SetDefaultConfig();

            try
            {
                // Open Registry Key.
                using (var regHandle = Registry.LocalMachine.OpenSubKey(regKey))
                {
                    if (regHandle != null)
                    {
                        object regValue;

                        // Detect all options and set them accordingly..

                        // Enabled
                        regValue = regHandle.GetValue("Enabled");
                        if (regValue != null)
                        {
                            enabled = Convert.ToBoolean((int)regValue);
                        }

                        // Source Name
                        regValue = regHandle.GetValue("SourceName");
                        if (regValue != null)
                        {
                            sourceName = (string)regValue;
                        }

                        // Log File Name
                        regValue = regHandle.GetValue("FileName");
                        if (regValue == null)
                        {
                            ReportInfo("[LogImpl.ReadConfigFromRegistry] No log file name configured.");
                        }
                        else
                        {
                            fileName = (string)regValue;
                        }

                        // Log Max File Size
                        regValue = regHandle.GetValue("MaxFileSize");
                        if (regValue == null)
                        {
                            ReportInfo("[LogImpl.ReadConfigFromRegistry] No log file max size configured.");
                        }
                        else
                        {
                            maxFileSizeMB = (int)regValue;
                        }

                        // Debug Level
                        regValue = regHandle.GetValue("Level");
                        if (regValue == null)
                        {
                            ReportInfo("[LogImpl.ReadConfigFromRegistry] No debug level configured.");
                        }
                        else
                        {
                            debugLevel = (int)regValue;
                        }

                        // Only Errors to File
                        regValue = regHandle.GetValue("OnlyErrorsToFile");
                        if (regValue != null)
                        {
                            onlyErrorsToFile = Convert.ToBoolean((int)regValue);
                        }
                    }
                    else
                    {
                        // Registry doesn't have Log stuff configured.
                        ReportInfo("[LogImpl.ReadConfigFromRegistry] No log configured in registry, using defaults.");
                    }
                }
            }
            catch (Exception ex)
            {
                ReportError("[LogImpl.ReadConfigFromRegistry] Read log config from registry failed. {0}", ex.Message);
            }
        }

        /// <summary>
        /// Used to output a Debug log message.
        /// </summary>
        /// <param name="logMessage"></param>
        public void ReportDebug(string logMessage)
        {
            if (enabled == false)
            {
                return;
            }

            ReportMessage(MessageType.Debug, logMessage);
        }

        /// <summary>
        /// Used to output a Debug log message.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void ReportDebug(string format, params object[] args)
        {
            if (enabled == false)
            {
                return;
            }

            this.ReportMessage(MessageType.Debug, format, args);
        }

        /// <summary>
        /// Used to output a Debug log message with specific Debug level.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="logMessage"></param>
        public void ReportDebug(int level, string logMessage)
        {
            if ((enabled == false) ||
                (level > debugLevel))
            {
                return;
            }

            ReportMessage(MessageType.Debug, logMessage);
        }

        /// <summary>
        /// Used to output a Debug log message with specific Debug level.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void ReportDebug(int level, string format, params object[] args)
        {
            if ((enabled == false) ||
                (level > debugLevel))
            {
                return;
            }

            ReportMessage(MessageType.Debug, format, args);
        }

        /// <summary>
        /// Used to output an Error log message.
        /// </summary>
        /// <param name="logMessage"></param>
        public void ReportError(string logMessage)
        {
            if (enabled == false)
            {
                return;
            }

            ReportMessage(MessageType.Error, logMessage);
        }

        /// <summary>
        /// Used to output an Error log message.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void ReportError(string format, params object[] args)
        {
            if (enabled == false)
            {
                return;
            }

            ReportMessage(MessageType.Error, format, args);
        }

        /// <summary>
        /// Used to recursively output Exception information to the Log.
        /// </summary>
        /// <param name="exception">Exception that will be output.</param>
        public void ReportException(Exception exception)
        {
            if (enabled == false || exception == null)
            {
                return;
            }

            var formatter = new ExceptionFormatter();
            ReportError("{0}", formatter.Format(string.Empty, exception, new CultureInfo("en-US", false)));
        }

        /// <summary>
        /// Used to output an Informational log message.
        /// </summary>
        /// <param name="logMessage"></param>
        public void ReportInfo(string logMessage)
        {
            if (enabled == false)
            {
                return;
            }

            ReportMessage(MessageType.Info, logMessage);
        }

        /// <summary>
        /// Used to output an Informational log message.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void ReportInfo(string format, params object[] args)
        {
            if (enabled == false)
            {
                return;
            }

            this.ReportMessage(MessageType.Info, format, args);
        }

        /// <summary>
        /// Used to output a Warning log message.
        /// </summary>
        /// <param name="logMessage"></param>
        public void ReportWarning(string logMessage)
        {
            if (enabled == false)
            {
                return;
            }

            ReportMessage(MessageType.Warning, logMessage);
        }

        /// <summary>
        /// Used to output a Warning log message.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void ReportWarning(string format, params object[] args)
        {
            if (enabled == false)
            {
                return;
            }

            this.ReportMessage(MessageType.Warning, format, args);
        }

#pragma warning restore 1591
        #endregion

        // Private Methods ....................................................................... 

        private void LogToFile(string logMessage)
        {
            using (var aFileLock = new FileLock(fileName + ".lck"))
            {
                aFileLock.Lock(-1);

                // Write the log message.
                long filePos;
                using (var fStream = File.Open(fileName, FileMode.Append, FileAccess.Write, FileShare.Read))
                using (var sWriter = new StreamWriter(fStream))
                {
                    sWriter.WriteLine(logMessage);
                    sWriter.Flush();

                    filePos = fStream.Position;
                }

                // Check to see if we need to rename the log file now.
                // Note that the file should never go over the limit.
                if (maxFileSizeMB > 0 && filePos >= maxFileSizeMB * 1024L * 1024L)
                {
                    // Rename the file.
                    // Delete the old file first, if it exists.
                    File.Delete(fileName + ".bak");
                    File.Move(fileName, fileName + ".bak");
                }
            }
        }

        private enum MessageType
        {
            Error,
            Warning,
            Info,
            Debug
        }

        /// <summary>
        /// 
        /// Used to output a Log message depending on the Message Type 
        /// and the log settings set by the client.
        /// 
        /// The Debug Messages can be filtered by the current Debug level.
        /// Greater debug output will be given with higher debug levels.
        /// 
        /// The log output will be sent to the following channels:
        /// 
        /// Log Message Level + Log File Only Errors = Log File
        /// Log Message Level + Log File is empty    = Log File
        /// 
        /// NOTE : The Trace Listeners are what redirect the log output to the different files. 
        /// This means ANY other trace statements elsewhere in the code WILL be merged into 
        /// the log. If you wish to filter these, then you will only wish to set Log File entry
        /// to String.Empty.
        /// 
        /// </summary>
        private void ReportMessage(MessageType messageType, string format, params object[] args)
        {
            // Get Log time.
            var info = CultureInfo.InvariantCulture;
            var newMessage = new StringBuilder(256);

            if (showContext)
            {
                newMessage.AppendFormat(
                    info,
                    "[{0} P{1:X3} D{2:X3} T{3:X3} {4}",
                    DateTime.UtcNow.ToLocalTime().ToString(timestampFormat, info),
                    Process.GetCurrentProcess().Id,
                    AppDomain.CurrentDomain.Id,
                    Thread.CurrentThread.ManagedThreadId,
                    char.ToLower(messageType.ToString()[0], info));

                if (sourceName.Length > 0)
                {
                    newMessage.Append(" ");
                    newMessage.Append(sourceName);
                }

                newMessage.Append("] ");
            }

            // If there are some arguments to the log message, apply these to the output string using the format requested.
            if (args.Length > 0)
            {
                try
                {
                    newMessage.AppendFormat(info, format, args);
                }
                catch (FormatException fex)
                {
                    ReportError("[Log.ReportMessage] Format error on '{0}': {1}", format, fex.Message);
                }
            }
            else
            {
                newMessage.Append(format);
            }

            // Nab the string being built.
            var logMessage = newMessage.ToString();

            try
            {
                // Send the message through the Trace Listeners.
                // This will be recorded by the channel(s) configured.
                Trace.WriteLine(logMessage);
                Trace.Flush();

                // Now check for & output the message to Log File(s).
                if (ShouldLogToFile(messageType))
                {
                    LogToFile(logMessage);
                }
            }
            catch (Exception)
            {
                // Do nothing.
            }
        }

        private void SetDefaultConfig()
        {
            enabled = true;
            showContext = true;
            sourceName = string.Empty;
            fileName = string.Empty;
            debugLevel = 0;
            maxFileSizeMB = 0;
            onlyErrorsToFile = false;
            timestampFormat = DefaultTimestampFormat;
        }

        private bool ShouldLogToFile(MessageType messageType)
        {
            return 
                !string.IsNullOrEmpty(fileName) && 
                (!onlyErrorsToFile || messageType == MessageType.Error);
        }
    }
}
