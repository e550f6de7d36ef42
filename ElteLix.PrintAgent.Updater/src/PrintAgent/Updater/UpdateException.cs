using System;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Updater
{
    /// <summary>
    /// The exception for all the errors while updating.
    /// </summary>
    [Serializable]
    public class UpdateException : Exception
    {
        /// <summary>
        /// Reason is the UpdateResults code carried with the error; Description() gives a short
        /// text for it.
        /// </summary>
        private UpdateResults reason;
        private const string ReasonPropertyName = "Reason";

        /// <summary>
        /// Create a UpdateException with the specified error.
        /// </summary>
        /// <param name="error">The underlying error of this exception.</param>
        public UpdateException(UpdateResults error)
        {
            // Without a message the default Exception message is used.
            Reason = error;
        }

        /// <summary>
        /// Create a UpdateException with the specified error and message.
        /// </summary>
        /// <param name="error">The underlying error of this exception.</param>
        /// <param name="message">The message that will be used.</param>
        public UpdateException(UpdateResults error, String message)
            : base(message)
        {
            Reason = error;
        }

        /// <summary>
        /// Create a UpdateException with the specified error, message, and inner exception.
        /// </summary>
        /// <param name="error">The underlying error (reason) of this exception.</param>
        /// <param name="message">The message that will be used.</param>
        /// <param name="innerException">The inner exception to record.</param>
        public UpdateException(UpdateResults error, String message, Exception innerException)
            : base(message, innerException)
        {
            Reason = error;
        }

        /// <summary>
        /// Restores Reason from the key written by GetObjectData. Both must use ReasonPropertyName.
        /// </summary>
        public UpdateException(SerializationInfo info, StreamingContext context)
            : base(info,context)
        {
            // base constructor takes care of base Exception class properties so we just add the ones specific to us
            Reason = (UpdateResults)info.GetInt32(ReasonPropertyName);
        }

        /// <summary>
        /// The base call stores message and inner exception; Reason is then added as its int value.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info,context);
            info.AddValue(ReasonPropertyName,(int)Reason);
        }

        /// <summary>
        /// The error code that corresponds to this exception.
        /// </summary>
        public UpdateResults Reason
        {
            get
            {
                return reason;
            }
            private set
            {
                reason = value;
            }
        }
    }
}
