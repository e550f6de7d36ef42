namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;

    /// <summary>
    /// Implementations write log entries by component.
    /// </summary>
    public interface ILogTracer
    {
        /// <summary>
        /// Configures the logging system.
        /// </summary>
        void Configure();

        /// <summary>
        /// Turns logging off from here on out.
        /// </summary>
        void Disable();

        /// <summary>
        /// Writes the given debugging information to the log.
        /// </summary>
        /// <param name="component">An enum which represents a logging component</param>
        /// <param name="entryFormat">The entry to write</param>
        /// <param name="args">Format arguments</param>
        void TraceEntry(LogComponent component, string entryFormat, params object[] args);

        /// <summary>
        /// Writes the given debugging information about an error to the log.
        /// </summary>
        /// <param name="component">An enum which represents a logging component</param>
        /// <param name="entryFormat">The entry to write</param>
        /// <param name="args">Format arguments</param>
        void TraceErrorEntry(LogComponent component, string entryFormat, params object[] args);

        /// <summary>
        /// Writes the given debugging information about an error to the log.
        /// </summary>
        /// <param name="component">An enum which represents a logging component</param>
        /// <param name="exception">The exception to write out</param>
        /// <param name="entryFormat">The entry to write</param>
        /// <param name="args">Format arguments</param>
        void TraceErrorEntry(LogComponent component, Exception exception, string entryFormat, params object[] args);

        /// <summary>
        /// Writes the given debugging information for a specific job to the log.
        /// </summary>
        /// <param name="component">An enum which represents a logging component</param>
        /// <param name="jobIdentifier">A GUID representing a job identifier</param>
        /// <param name="entryFormat">The entry to write</param>
        /// <param name="args">Format arguments</param>
        void TraceJobEntry(LogComponent component, Guid jobIdentifier, string entryFormat, params object[] args);
    }
}
