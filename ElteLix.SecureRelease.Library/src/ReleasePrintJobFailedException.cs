using System;
using System.Runtime.Serialization;

using ElteLix.SecureRelease.Library.Resources;

namespace ElteLix.SecureRelease.Library
{
    /// <summary>
    /// The exception that is thrown when a release of a print job fails on the Secure Printer Service.
    /// </summary>
    [Serializable]
    public class ReleasePrintJobFailedException : Exception
    {
        #region Constructors ------------------------------

        /// <summary>
        /// Creates an instance of the <see cref="ReleasePrintJobFailedException"/> that has a default message, where
        /// the print job release operation failed on the Secure Printer Service.
        /// </summary>
        public ReleasePrintJobFailedException()
            : base(Strings.DefaultReleasePrintJobFailedExceptionMessage)
        {
        }

        /// <summary>
        /// Creates an instance of the <see cref="ReleasePrintJobFailedException"/> with the specified error message.
        /// </summary>
        /// <param name="message">A message that describes the reason the print job could not be released.</param>
        public ReleasePrintJobFailedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates an instance of the <see cref="ReleasePrintJobFailedException"/> with the specified error message and
        /// a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">A message that describes the reason the print job could not be released.</param>
        /// <param name="innerException">The exception that caused the release to fail.</param>
        public ReleasePrintJobFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Creates an instance of the <see cref="ReleasePrintJobFailedException"/> with serialized data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected ReleasePrintJobFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion Constructors ---------------------------
    }
}
