using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using ElteLix.Library;

namespace ElteLix.SecureRelease.Library.PrintClient
{
	/// <summary>
	/// An exception that is thrown on certain PrintClient errors.
	/// </summary>
	[Serializable]
	public class PrintClientException
		: Exception
	{
		/// <summary>
		/// Defaults to the enum's zero value when a constructor without an error code is used.
		/// </summary>
		private ErrorCode errorCode;

		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		public PrintClientException()
		{ }

		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="errorCode">An error code that further describes the exception.</param>
		public PrintClientException(ErrorCode errorCode)
		{ this.errorCode = errorCode; }

		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="message">A localized text message describing the exception.</param>
		public PrintClientException(string message)
			: base(message)
		{ }

		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="message">A localized text message describing the exception.</param>
		/// <param name="errorCode">An error code that further describes the exception.</param>
		public PrintClientException(string message, ErrorCode errorCode)
			: base(message)
		{ this.errorCode = errorCode; }

		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="message">A localized text message describing the exception.</param>
		/// <param name="inner">Another exception that lead to this exception.</param>
		public PrintClientException(string message, Exception inner)
			: base(message, inner)
		{ }

		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="message">A localized text message describing the exception.</param>
		/// <param name="errorCode">An error code that further describes the exception.</param>
		/// <param name="inner">Another exception that lead to this exception.</param>
		public PrintClientException(string message, ErrorCode errorCode, Exception inner)
			: base(message, inner)
		{ this.errorCode = errorCode; }

		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="info">Serialization information.</param>
		/// <param name="context">Serialization context.</param>
		protected PrintClientException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			ArgumentValidator.ValidateArgumentNotNull("info", info);
			// The "ErrorCode" key must match the one written in GetObjectData, or deserialization
			// fails.
			errorCode = (ErrorCode)info.GetValue("ErrorCode", typeof(ErrorCode));
		}

		/// <summary>
		/// When overridden in a derived class, sets the <see ref="SerializationInfo" />
		/// with information about the exception.
		/// </summary>
		/// <param name="info">Serialization information.</param>
		/// <param name="context">Serialization context.</param>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			ArgumentValidator.ValidateArgumentNotNull("info", info);
			base.GetObjectData(info, context);
			// Added after the base data so the error code survives a serialization round trip.
			info.AddValue("ErrorCode", errorCode);
		}

		/// <summary>
		/// Gets a value containing an identifier that defines the fault.
		/// </summary>
		public ErrorCode ErrorCode
		{
			get { return errorCode; }
		}
	}
}
