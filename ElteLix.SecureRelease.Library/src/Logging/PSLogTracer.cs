using ElteLix.Library;
using ElteLix.SecureRelease.Contracts.SecureReleaseService;
using System;
using System.Globalization;

namespace ElteLix.SecureRelease.Library.Logging
{
    /// <summary>
    /// A PS component log tracer used internally
    /// </summary>
    /// <qualification qualification="Unrestricted" text="Unrestricted" />
    public class PSLogTracer : ILogTracer
    {
        private string sourceName;

        /// <summary>
        /// The source name is an empty string, not null.
        /// </summary>
        public PSLogTracer()
            : this(string.Empty)
        {
        }

        /// <param name="sourceName"></param>
        public PSLogTracer(string sourceName)
        {
            this.sourceName = sourceName;
        }

        #region ILogTracer Members

        /// <summary>
        /// Method to Configure log tracer
        /// </summary>
        public virtual void Configure()
        {
            // Defaults are enabled, this tracer's source name and debug level 10. File name, size
            // limit and errors-only come from the LogSettings defaults.
            this.Configure(new LogSettings { Enabled = true, SourceName = this.sourceName, DebugLevel = 10 });
        }

        /// <param name="logSettings"></param>
        protected void Configure(LogSettings logSettings)
        {
            // These set static properties on the shared Log, so configuring any tracer changes
            // logging for the whole process.
            ElteLix.Library.Log.Enabled = logSettings.Enabled;
            ElteLix.Library.Log.SourceName = logSettings.SourceName;
            ElteLix.Library.Log.DebugLevel = logSettings.DebugLevel;

            ElteLix.Library.Log.FileName = logSettings.FileName;
            ElteLix.Library.Log.MaxFileSizeMB = logSettings.MaxFileSizeMB;
            ElteLix.Library.Log.OnlyErrorsToFile = logSettings.OnlyErrorsToFile;
            // ShowContext is forced on whatever the settings say, because LogSettings has no field
            // for it.
            ElteLix.Library.Log.ShowContext = true;
        }

        public virtual void Disable()
        {
            ElteLix.Library.Log.Enabled = false;
        }

        /// <param name="component"></param>
        /// <param name="entryFormat"></param>
        /// <returns></returns>
        private static string FormatMessage(LogComponent component, string entryFormat)
        {
            // Use the invariant culture here so that the tags are formatted the same way regardless of the current culture.
            return string.Format(CultureInfo.InvariantCulture,
                "[{0}] {1}",
                component,
                entryFormat)
                .TrimEnd();
        }

        /// <summary>
        /// Method to trace log entry
        /// </summary>
        /// <param name="component"></param>
        /// <param name="entryFormat"></param>
        /// <param name="args"></param>
        public virtual void TraceEntry(LogComponent component, string entryFormat, params object[] args)
        {
            ArgumentValidator.ValidateArgumentNotNull("component", component);
            ArgumentValidator.ValidateArgumentNotNull("entryFormat", entryFormat);

            string message = FormatMessage(component, entryFormat);
            // Reference comparison: only the ExternalProduct instance is sent at debug level 10,
            // which the default Configure enables. Every other component is logged as info.
            if ((object)component == (object)LogComponents.ExternalProduct)
            {
                ElteLix.Library.Log.ReportDebug(10, message, args);
            }
            else
            {
                ElteLix.Library.Log.ReportInfo(message, args);
            }
        }

        /// <summary>
        /// Method to trace log error entry
        /// </summary>
        /// <param name="component"></param>
        /// <param name="entryFormat"></param>
        /// <param name="args"></param>
        public virtual void TraceErrorEntry(LogComponent component, string entryFormat, params object[] args)
        {
            ArgumentValidator.ValidateArgumentNotNull("component", component);
            ArgumentValidator.ValidateArgumentNotNull("entryFormat", entryFormat);

            ElteLix.Library.Log.ReportError(FormatMessage(component, entryFormat), args);
        }

        /// <summary>
        /// Method to trace log error entry
        /// </summary>
        /// <param name="component"></param>
        /// <param name="exception"></param>
        /// <param name="entryFormat"></param>
        /// <param name="args"></param>
        public virtual void TraceErrorEntry(LogComponent component, Exception exception, string entryFormat, params object[] args)
        {
            // A null or empty format skips the message line, and a null exception skips the
            // exception entry. If both are missing, nothing is logged.
            if (!string.IsNullOrEmpty(entryFormat))
            {
                this.TraceErrorEntry(component, entryFormat, args);
            }

            if (exception != null)
            {
                ElteLix.Library.Log.ReportException(exception);
            }
        }

        /// <param name="component"></param>
        /// <param name="jobIdentifier"></param>
        /// <param name="entryFormat"></param>
        /// <param name="args"></param>
        public virtual void TraceJobEntry(LogComponent component, Guid jobIdentifier, string entryFormat, params object[] args)
        {
            // entryFormat is substituted as plain text, so its own placeholders survive and are
            // filled from args later by TraceEntry.
            this.TraceEntry(
                component,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "[JobIdentifier='{0}'] {1}",
                    jobIdentifier,
                    entryFormat),
                args);
        }

        #endregion
    }
}
