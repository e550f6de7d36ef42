using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace ElteLix.Library
{
    /// <summary>
    /// SxS Exception base class.
    /// </summary>
    [Serializable]
    public class PSException : Exception
    {
        private string originalExceptionType;

        private string originalStackTrace;

		/// <summary>
		/// Type of original common runtime exception, if any.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposable", Justification = "Cannot property dispose inherited property.")]
        public string OriginalExceptionType
        {
            get
            {
                return originalExceptionType ?? string.Empty;
            }

            set
            {
                originalExceptionType = value;
            }
        }

		/// <summary>
		/// Stack trace of original common runtime exception, if any.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposable", Justification = "Cannot property dispose inherited property.")]
        public string OriginalStackTrace
        {
            get
            {
                return originalStackTrace ?? string.Empty;
            }

            set
            {
                originalStackTrace = value;
            }
        }

        #region (pragma warning disable callout) Default Constructor
        #pragma warning disable 1591
        public PSException() : base(Properties.SR.DefaultPsExceptionMessage) { }
        #pragma warning restore 1591
        #endregion
        
		/// <summary>
		/// Initializes a new instance of the PSException class with a specified error message.
		/// </summary>
		/// <param name="message"></param>
        public PSException(string message) : base(message) { }

		/// <summary>
		/// Initializes a new instance of the PSException class with a specified error message 
        /// and a reference to the inner exception that is the cause of this exception.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="innerException"></param>
		public PSException(string message, Exception innerException) : base(message, innerException) {}

        /// <summary>
        /// Initializes a new instance of the PSException class with serialized data.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected PSException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            this.OriginalExceptionType = info.GetString("originalExceptionType");
            this.OriginalStackTrace = info.GetString("originalStackTrace");
        }

		/// <summary>
		/// Populates a SerializationInfo with the data needed to serialize the target object.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter=true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context) 
		{
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

			info.AddValue("originalExceptionType", originalExceptionType);
			info.AddValue("originalStackTrace", originalStackTrace);
			
            base.GetObjectData(info, context);
		}

        /// <summary>
        /// Converts a .NET Runtime exception into a PSException - if needed.
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
		public static PSException Slice(Exception exception)
		{
			return exception is PSException
                ? exception as PSException 
				: new PSException(exception.Message) { OriginalExceptionType = exception.GetType().Name, OriginalStackTrace = exception.StackTrace };
		}
    }
}
