namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    /// <summary>
    /// The level of logging required
    /// </summary>
    public enum LoggingLevel
    {
		/// <summary>
		/// no logging.
		/// </summary>
        None,

		/// <summary>
		/// log for the error
		/// </summary>
        ErrorsOnly,

		/// <summary>
		/// information plus errors
		/// </summary>
        Default,

		/// <summary>
		/// Verbose information
		/// </summary>
        Verbose,

        /// <summary>
        /// The names LoggingManager uses for the tracing levels: Error, Info and Trace are the levels
        /// above; Debug is Info plus the page-counter trace.
        /// </summary>
        Error = ErrorsOnly,

        Info = Default,

        Trace = Verbose,

        Debug
    }
}
