using System;

namespace ElteLix.AssetManagement.Library.Logging
{
    /// <summary>
    /// The final class which provides APIs to log informative messages
    /// </summary>
    public static class Logger
    {
        #region Members

        /// <summary>
        /// Null until SetLogger is called, and every logging call is a silent no-op while it is
        /// unset.
        /// </summary>
        private static ILogger logger;

        #endregion

        #region Logging APIs

        /// <summary>
        /// Log error messages.
        /// </summary>
        public static void LogError(string messageFormat, params object[] args)
        {
            if (logger != null)
            {
                logger.LogError(messageFormat, args);
            }
        }

        /// <summary>
        /// Log error message with exception.
        /// </summary>
        public static void LogError(Exception exception, string messageFormat = null, params object[] args)
        {
            if (logger != null)
            {
                logger.LogError(exception, messageFormat, args);
            }
        }

        /// <summary>
        /// Log message
        /// </summary>
        public static void Log(string messageFormat, params object[] args)
        {
            if (logger != null)
            {
                logger.Log(messageFormat, args);
            }
        }

        /// <summary>
        /// Log verbose information.
        /// </summary>
        public static void LogVerbose(string messageFormat, params object[] args)
        {
            if (logger != null)
            {
                logger.LogVerbose(messageFormat, args);
            }
        }

        #endregion Logging APIs

        #region Logger Configuration

        /// <summary>
        /// Replaces the process-wide logger, and passing null turns logging off. No locking is
        /// done.
        /// </summary>
        public static void SetLogger(ILogger logger)
        {
            Logger.logger = logger;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets whether the logger should include verbose messages.
        /// </summary>
        public static bool IncludeVerbose
        {
            // False when no logger is set.
            get { return logger != null && logger.IncludeVerbose; }
        }
        #endregion
    }
}
