using System;
using System.Runtime.Serialization;

using ElteLix.SecureRelease.Library.PrintClient;

namespace ElteLix.SecureRelease.Library.Raw
{
    /// <summary>
    /// Represents an approved userfriendly error encountered using raw printing.
    /// </summary>
	[Serializable]
    public class RawException : PrintClientException
    {
        #region Constructors ------------------------------

        /// <summary>
        /// Creates an instance of the <see cref="RawException"/> class.
        /// </summary>
        public RawException() {}

        /// <summary>
        /// Creates an instance of the <see cref="RawException"/> class with the specified error code.
        /// </summary>
        /// <param name="errorCode">A value from the <see cref="ErrorCode"/> enumeration
        /// describing the error that occurred.</param>
        public RawException(ErrorCode errorCode) : base( errorCode) {}

        /// <summary>
        /// Creates an instance of the <see cref="RawException"/> class with the specified message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public RawException(string message) : base(message) {}

        /// <summary>
        /// Creates an instance of the <see cref="RawException"/> class with the
        /// specified message and error code.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="errorCode">A value from the <see cref="ErrorCode"/> enumeration
        /// describing the error that occurred.</param>
        public RawException(string message, ErrorCode errorCode) : base( message, errorCode) {}

        /// <summary>
        /// Creates an instance of the <see cref="RawException"/> class with the specified message
        /// and a reference to the inner exception that is the cause of the error.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The <see cref="Exception"/> that is the cause of the error.</param>
        /// <remarks>If the message parameter is null, the message property of the
        /// <see cref="RawException"/> is set to an empty string.</remarks>
        public RawException(string message, Exception inner) : base(message, inner) {}

        /// <summary>
        /// Creates an instance of the <see cref="RawException"/> class with the specified message,
        /// error code, and a reference to the inner exception that is the cause of the error.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="errorCode">A value from the <see cref="ErrorCode"/> enumeration
        /// describing the error that occurred.</param>
        /// <param name="inner">The <see cref="Exception"/> that is the cause of the error.</param>
        /// <remarks>If the message parameter is null, the message property of the
        /// <see cref="RawException"/> is set to an empty string.</remarks>
        public RawException(string message, ErrorCode errorCode, Exception inner) : base( message, errorCode, inner) {}

        /// <summary>
        /// Creates an instance of the <see cref="RawException"/> class from serialized data.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> containing the serialized exception data.</param>
        /// <param name="context">The <see cref="StreamingContext"/> containing contextual information about the data source or destination.</param>
        protected RawException(SerializationInfo info, StreamingContext context) : base(info, context) {}

        #endregion Constructors ---------------------------
    }
}
