/*
 * Exception that carries an UpdateResults reason and keeps it through serialization, where it is
 * stored as an int under the "Reason" entry.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater
{
    [Serializable]
    class UpdateException : Exception
    {
        private UpdateResults reason;
        private const string ReasonPropertyName = "Reason";

        public UpdateException(UpdateResults error) 
        {
            this.Reason = error;
        }

        public UpdateException(UpdateResults error, string message)
            : base(message)
        {
            this.Reason = error;
        }

        public UpdateException(UpdateResults error, string message, Exception innerException)
            : base(message, innerException)
        {
            this.Reason = error;
        }

        /// <summary>
        /// Reads the reason back as Int32 under the same name GetObjectData writes, so the name or
        /// the cast must be changed in both places together.
        /// </summary>
        public UpdateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.Reason = (UpdateResults)info.GetInt32(ReasonPropertyName);
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(ReasonPropertyName, (int)this.Reason);
        }

        /// <summary>
        /// Set only by the constructors; if never set it holds the enum's zero value.
        /// </summary>
        public UpdateResults Reason
        {
            get { return this.reason; }
            private set { this.reason = value; }
        }
    }
}
