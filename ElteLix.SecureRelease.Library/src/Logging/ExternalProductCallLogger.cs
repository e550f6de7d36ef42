using System;

namespace ElteLix.SecureRelease.Library.Logging
{
    /// <summary>
    /// This class facilitates logging of external product calls
    /// </summary>
    /// 
    /// <remarks>Use of this class provides the following features.
    /// * Automatically logs entry to the product method before the call
    /// * Automatically logs exit from the product method after the call
    /// * Automatically logs exceptions that are thrown from the call
    /// * Encapsulates the proper logging component name
    /// * Standardizes the format of the log messages
    /// </remarks>
    /// 
    public static class ExternalProductCallLogger
    {
        /// <summary>
        /// Logs any exception and swallows it, because the empty handler stops it from being
        /// rethrown.
        /// </summary>
        public static void DoCallNoThrow(Action externalCall, string externalCallName)
        {
            DoCallNoThrow(
                externalCall,
                // An empty handler indicates that we should
                // just log..
                delegate(Exception e) { },
                externalCallName);
        }

        public static void DoCallNoThrow(Action externalCall, Action<Exception> exceptionHandler, string externalCallName)
        {
            DoCall(externalCall, exceptionHandler, externalCallName);
        }

        public static void DoCallThrow(Action externalCall, string externalCallName)
        {
            // A null handler is allowed to indicate that we should
            // just allow the exception to propagate up..
            DoCall(externalCall, null, externalCallName);
        }

        /// <summary>
        /// Entry, success and failure are all logged under the ExternalProduct component; the
        /// exception message is logged before the handler runs or the exception is rethrown.
        /// </summary>
        private static void DoCall(Action externalCall, Action<Exception> exceptionHandler, string externalCallName)
        {
            try
            {
                LogTracer.TraceEntry(
                    LogComponents.ExternalProduct,
                    "Calling external {0} method...",
                    externalCallName);

                externalCall();

                LogTracer.TraceEntry(
                    LogComponents.ExternalProduct,
                    "Success calling external {0} method.",
                    externalCallName);
            }
            catch (Exception ex)
            {
                LogTracer.TraceErrorEntry(
                    LogComponents.ExternalProduct,
                    "Failure calling external {0} method. {1}",
                    externalCallName,
                    ex.Message);

                if (exceptionHandler != null)
                {
                    exceptionHandler(ex);
                }
                else
                {
                    // A bare throw keeps the original stack trace of the exception.
                    throw;
                }
            }
        }
    }
}
