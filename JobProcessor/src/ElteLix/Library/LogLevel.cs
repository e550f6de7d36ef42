namespace ElteLix.Library
{
    /// <summary>
    /// Semantic levels for log messages.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Error strings.
        /// </summary>
        Error = 1,
        /// <summary>
        /// Warning strings.
        /// </summary>
        Warning = 2,
        /// <summary>
        /// Important information strings.
        /// </summary>
        Info = 3,
        /// <summary>
        /// Debug information strings.
        /// </summary>
        Debug = 4
    }
}
