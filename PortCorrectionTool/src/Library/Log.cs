/*
 * Provides process-wide logging through a static facade that forwards every call to one shared
 * LogImpl. LogImpl starts from built-in defaults, which can be overlaid from application settings
 * or replaced from a registry key. Each message is filtered by the enabled flag and, for leveled
 * debug calls, by the debug level. It is then formatted with an optional context prefix and
 * written to Trace. When a file name is set, the message is also appended to that file under a
 * cross-process ".lck" file lock, and the file rolls over to ".bak" once it passes the size limit.
 */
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
    static public class Log
    {
        /// <summary>
        /// There is one instance per application domain, and its constructor applies the defaults.
        /// Logging therefore works, with context prefixes and no file output, before any
        /// configuration is read.
        /// </summary>
        private static LogImpl log = new LogImpl();
        public static int DebugLevel
        {
            get { return log.DebugLevel; }
            // Goes through LogImpl's setter, so a negative value throws here as well.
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
            // Overlays only the settings that are present and leaves the rest at their current
            // values.
            log.ReadConfig();
        }
        public static void ReadConfigFromRegistry(string regKey)
        {
            // Unlike ReadConfig, this first resets every setting to its default.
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
        public static void ReportWarning(string logMessage)
        {
            log.ReportWarning(logMessage);
        }
        public static void ReportWarning(string format, params object[] args)
        {
            log.ReportWarning(format, args);
        }
    }
    internal sealed class LogImpl
    {
        /// <summary>
        /// The lowercased first letter of each name becomes the type tag in the context prefix: e,
        /// w, i or d.
        /// </summary>
        private enum MessageType
        {
            Error,
            Warning,
            Info,
            Debug
        }
        private int debugLevel;
        public int DebugLevel
        {
            get { return debugLevel; }
            set
            {
                // Only negative values are rejected. With level 0, only leveled debug calls at
                // level 0 or below are written.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("DebugLevel", value, 
                        SR.ArgumentMustBeGreaterThanOrEqualToZero);
                }
                debugLevel = value;
            }
        }
        private bool enabled;
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }
        private string fileName;
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
        /// <summary>
        /// A value of 0 or below turns file rollover off.
        /// </summary>
        private int maxFileSizeMB;
        public int MaxFileSizeMB
        {
            get { return maxFileSizeMB; }
            set { maxFileSizeMB = value; }
        }
        /// <summary>
        /// When true, only Error messages go to the file, while every message still goes to Trace.
        /// </summary>
        private bool onlyErrorsToFile;
        public bool OnlyErrorsToFile
        {
            get { return onlyErrorsToFile; }
            set { onlyErrorsToFile = value; }
        }
        private bool showContext;
        public bool ShowContext
        {
            get { return showContext; }
            set { showContext = value; }
        }
        /// <summary>
        /// When empty, the context prefix carries no source name.
        /// </summary>
        private string sourceName;
        public string SourceName
        {
            get { return sourceName; }
            set { sourceName = value; }
        }
        private string timestampFormat;
        public string TimestampFormat
        {
            get { return timestampFormat; }
            set { timestampFormat = value; }
        }
        private const string DefaultTimestampFormat = "yyyy/MM/dd HH:mm:ss";

        //----------------------------------------------------------------------------------------
        // PUBLIC METHODS
        //----------------------------------------------------------------------------------------
        public LogImpl()
        {
            SetDefaultConfig();
        }
        public void ReadConfig()
        {
            // AppSettingsReader throws InvalidOperationException when a key is missing or its
            // value cannot be converted to the requested type. Each read below catches that on its
            // own, so one bad key leaves only its own field unchanged.
            AppSettingsReader appSettings = new AppSettingsReader();
            object keyValue;
            try
            {
                keyValue = appSettings.GetValue("ElteLix.Library.Log.DebugLevel", typeof(Int32));
                debugLevel = (int)keyValue;
            }
            catch (InvalidOperationException) { }
            try
            {
                keyValue = appSettings.GetValue("ElteLix.Library.Log.Enabled", typeof(Boolean));
                enabled = (bool)keyValue;
            }
            catch (InvalidOperationException) { }
            try
            {
                keyValue = appSettings.GetValue("ElteLix.Library.Log.FileName", typeof(String));
                fileName = (string)keyValue;
            }
            catch (InvalidOperationException) { }
            try
            {
                keyValue = appSettings.GetValue("ElteLix.Library.Log.MaxFileSizeMB", typeof(Int32));
                maxFileSizeMB = (int)keyValue;
            }
            catch (InvalidOperationException) { }
            try
            {
                keyValue = appSettings.GetValue("ElteLix.Library.Log.OnlyErrorsToFile", typeof(Boolean));
                onlyErrorsToFile = (bool)keyValue;
            }
            catch (InvalidOperationException) { }
            try
            {
                keyValue = appSettings.GetValue("ElteLix.Library.Log.ShowContext", typeof(Boolean));
                showContext = (bool)keyValue;
            }
            catch (InvalidOperationException) { }
            try
            {
                keyValue = appSettings.GetValue("ElteLix.Library.Log.SourceName", typeof(String));
                sourceName = (string)keyValue;
            }
            catch (InvalidOperationException) { }
            try
            {
                keyValue = appSettings.GetValue("ElteLix.Library.Log.TimestampFormat", typeof(String));
                timestampFormat = (string)keyValue;
            }
            catch (InvalidOperationException) { }
        }
        public void ReadConfigFromRegistry(string regKey)
        {
            // Resetting first means values from an earlier configuration never survive a registry
            // load.
            SetDefaultConfig();
            try
            {
                // OpenSubKey returns null when the key does not exist, which is handled by the
                // else branch.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regKey))
                {
                    if (key != null)
                    {
                        object logValue = key.GetValue("Enabled");
                        // The value is expected as a registry DWORD: any nonzero number enables
                        // logging. A value of another type fails the cast and ends up in the catch
                        // below.
                        if (logValue != null)
                            enabled = Convert.ToBoolean((int)logValue);
                        logValue = key.GetValue("SourceName");
                        if (logValue != null)
                            sourceName = (string)logValue;
                        logValue = key.GetValue("FileName");
                        if (logValue == null)
                        {
                            // These info messages go through the partly loaded configuration. The
                            // file name is still the empty default at this point, so they reach
                            // Trace only.
                            ReportInfo("[LogImpl.ReadConfigFromRegistry] No log file name configured.");
                        }
                        else
                            fileName = (string)logValue;
                        logValue = key.GetValue("MaxFileSize");
                        if (logValue == null)
                        {
                            ReportInfo("[LogImpl.ReadConfigFromRegistry] No log file max size configured.");
                        }
                        else
                            maxFileSizeMB = (int)logValue;
                        // The registry name "Level" supplies debugLevel.
                        logValue = key.GetValue("Level");
                        if (logValue == null)
                        {
                            ReportInfo("[LogImpl.ReadConfigFromRegistry] No debug level configured.");
                        }
                        else
                            debugLevel = (int)logValue;
                        logValue = key.GetValue("OnlyErrorsToFile");
                        if (logValue != null)
                            onlyErrorsToFile = Convert.ToBoolean((int)logValue);
                    }
                    else
                    {
                        ReportInfo("[LogImpl.ReadConfigFromRegistry] No log configured in registry, using defaults.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a denied key or a wrong value type, is logged as an error.
                // Settings read before the failure keep their values, and the rest stay at the
                // defaults.
                ReportError("[LogImpl.ReadConfigFromRegistry] Read log config from registry failed. {0}",
                    ex.Message);
            }
        }
        public void ReportDebug(string logMessage)
        {
            // Debug calls without a level ignore debugLevel and only need logging to be enabled.
            if (enabled)
                ReportMessage(MessageType.Debug, logMessage);
        }
        public void ReportDebug(string format, params object[] args)
        {
            if (enabled)
                ReportMessage(MessageType.Debug, format, args);
        }
        public void ReportDebug(int level, string logMessage)
        {
            // With debugLevel 2, for example, calls at levels 0, 1 and 2 are written, and a call
            // at level 3 is dropped.
            if (enabled && level <= debugLevel)
                ReportMessage(MessageType.Debug, logMessage);
        }
        public void ReportDebug(int level, string format, params object[] args)
        {
            if (enabled && level <= debugLevel)
                ReportMessage(MessageType.Debug, format, args);
        }
        public void ReportError(string logMessage)
        {
            if (enabled)
                ReportMessage(MessageType.Error, logMessage);
        }
        public void ReportError(string format, params object[] args)
        {
            if (enabled)
                ReportMessage(MessageType.Error, format, args);
        }
        public void ReportException(Exception exception)
        {
            // A null exception is ignored without any output.
            if (!enabled || (exception == null))
                return;

            ExceptionFormatter formatter = new ExceptionFormatter();
            // LCID 1033 is en-US with user overrides off, and it affects only the section
            // counters. Passing the text as an argument to "{0}" means braces inside exception
            // messages are never read as format items.
            ReportError("{0}", formatter.Format(String.Empty, exception, new CultureInfo(1033, false)));
        }
        public void ReportInfo(string logMessage)
        {
            if (enabled)
                ReportMessage(MessageType.Info, logMessage);
        }
        public void ReportInfo(string format, params object[] args)
        {
            if (enabled)
                ReportMessage(MessageType.Info, format, args);
        }
        public void ReportWarning(string logMessage)
        {
            if (enabled)
                ReportMessage(MessageType.Warning, logMessage);
        }
        public void ReportWarning(string format, params object[] args)
        {
            if (enabled)
                ReportMessage(MessageType.Warning, format, args);
        }
        private void LogToFile(string logMessage)
        {
            // All writers open the ".lck" file with FileShare.None, so only one process can append
            // or roll over at a time. Lock(-1) keeps retrying every 100 ms until it gets the lock.
            using (FileLock myLock = new FileLock(fileName + ".lck"))
            {
                myLock.Lock(-1);
                long fileSize;
                // Append mode creates the log file if it is missing, and FileShare.Read lets other
                // readers view it while writing.
                using (FileStream logFile = File.Open(fileName, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    using (StreamWriter streamWriter = new StreamWriter(logFile))
                    {
                        streamWriter.WriteLine(logMessage);
                        streamWriter.Flush();
                        // After the flush in append mode, the stream position equals the file
                        // length, which is used for the size check.
                        fileSize = logFile.Position;
                    }
                }
                // If we've gone beyond the maximum file size, rename the current file and start a new one
                if (maxFileSizeMB > 0 && fileSize >= ((long)maxFileSizeMB * 1024 * 1024))
                {
                    // For example, with maxFileSizeMB 5 the threshold is 5,242,880 bytes; the long
                    // cast keeps large MB values from overflowing int. Once the threshold is
                    // reached, the old ".bak" is deleted and the current file is renamed, so the
                    // next write starts a new file. This happens while the lock is still held.
                    File.Delete(fileName + ".bak");
                    File.Move(fileName, fileName + ".bak");
                }
            }
        }
        /// <summary>
        /// Builds the complete line and then sends it out. Exceptions from Trace or file output are
        /// swallowed, so a broken log file never throws into the caller.
        /// </summary>
        private void ReportMessage(MessageType messageType, string format, params object[] args)
        {
            // The invariant culture keeps timestamps and numbers the same whatever the thread
            // culture is.
            CultureInfo cultureInfo = CultureInfo.InvariantCulture;
            StringBuilder logMessageBuilder = new StringBuilder(256);
            if (showContext)
            {
                // Ids are in hex padded to at least three digits: process 4660 gives P1234 and
                // thread 10 gives T00A. The message type letter comes last.
                logMessageBuilder.AppendFormat(cultureInfo, 
                    "[{0} P{1:X3} D{2:X3} T{3:X3} {4}", 
                    (DateTime.UtcNow.ToLocalTime()).ToString(timestampFormat, cultureInfo),
                    Process.GetCurrentProcess().Id, 
                    AppDomain.CurrentDomain.Id, 
                    Thread.CurrentThread.ManagedThreadId, 
                    (char.ToLower(messageType.ToString()[0], cultureInfo)));
                if (sourceName.Length > 0)
                {
                    logMessageBuilder.Append(" ");
                    logMessageBuilder.Append(sourceName);
                }
                logMessageBuilder.Append("] ");
            }
            // Without arguments, the text is appended as-is, so plain messages that contain braces
            // are safe.
            if (args.Length > 0)
            {
                try
                {
                    logMessageBuilder.AppendFormat(cultureInfo, format, args);
                }
                catch (FormatException ex)
                {
                    // A bad format string is reported as a separate error first, and the original
                    // entry is still written afterwards.
                    ReportError("[Log.ReportMessage] Format error on '{0}': {1}",
                        format, ex.Message);
                }
            }
            else
            {
                logMessageBuilder.Append(format);
            }
            string logMessage = logMessageBuilder.ToString();
            try
            {
                // Trace output goes to whatever trace listeners are configured, independent of the
                // file settings.
                Trace.WriteLine(logMessage);
                Trace.Flush();
                if (ShouldLogToFile(messageType))
                    LogToFile(logMessage);
            }
            catch (Exception) { }
        }
        private void SetDefaultConfig()
        {
            // By default, logging is enabled with context prefixes, there is no file and no
            // rollover, and only level-0 debug calls are written.
            enabled = true;
            showContext = true;
            sourceName = String.Empty;
            fileName = String.Empty;
            debugLevel = 0;
            maxFileSizeMB = 0;
            onlyErrorsToFile = false;
            timestampFormat = DefaultTimestampFormat;
        }
        private bool ShouldLogToFile(MessageType messageType)
        {
            // For example, with onlyErrorsToFile true and a file name set, Error returns true and
            // Warning returns false. An empty or null file name always returns false.
            return !string.IsNullOrEmpty(fileName) &&
                (!onlyErrorsToFile || (messageType == MessageType.Error));
        }
    }
}
