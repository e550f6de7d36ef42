using System;
using System.Runtime.Serialization;
using ElteLix.Library;
using ElteLix.SecureRelease.Library.PrintClient;

namespace ElteLix.SecureRelease.Library.Lpr
{
    /// <summary>
    /// An exception that is thrown on certain LPR client errors.
    /// </summary>
    [Serializable]
    public class LprException
        : PrintClientException
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance of the class.
        /// </summary>
        public LprException()
        { }

        /// <summary>
        /// Constructs a new instance of the class.
        /// </summary>
        /// <param name="errorCode">An error code that further describes the exception.</param>
        public LprException(ErrorCode errorCode)
            : base(errorCode)
        { }

        /// <summary>
        /// Constructs a new instance of the class.
        /// </summary>
        /// <param name="message">A localized text message describing the exception.</param>
        public LprException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructs a new instance of the class.
        /// </summary>
        /// <param name="message">A localized text message describing the exception.</param>
        /// <param name="errorCode">An error code that further describes the exception.</param>
        public LprException(string message, ErrorCode errorCode)
            : base(message, errorCode)
        { }

        /// <summary>
        /// Constructs a new instance of the class.
        /// </summary>
        /// <param name="message">A localized text message describing the exception.</param>
        /// <param name="inner">Another exception that lead to this exception.</param>
        public LprException(string message, Exception inner)
            : base(message, inner) { }

        /// <summary>
        /// Constructs a new instance of the class.
        /// </summary>
        /// <param name="message">A localized text message describing the exception.</param>
        /// <param name="errorCode">An error code that further describes the exception.</param>
        /// <param name="inner">Another exception that lead to this exception.</param>
        public LprException(string message, ErrorCode errorCode, Exception inner)
            : base(message, errorCode, inner) { }

        /// <summary>
        /// Constructs a new instance of the class.
        /// </summary>
        /// <param name="info">Serialization information.</param>
        /// <param name="context">Serialization context.</param>
        protected LprException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        #endregion Constructors
    }
}
