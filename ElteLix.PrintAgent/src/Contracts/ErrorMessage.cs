/*
 * Holds the details of an error for a reply: a numeric status that is always written, plus
 * optional context, code and message texts that drop out of the output when null. Unlike the other
 * contracts here, its DataContract attribute sets no namespace, so the serializer's default
 * namespace applies.
 */
namespace ElteLix.PrintAgent.Contracts
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ErrorMessage
    {
        private int status;
        private string errorContext;
        private string errorContextOverride;
        private string errorCode;
        private string developerMessage;
        private string exceptionMessage;
        private string userMessage;
        private string request;

        /// <summary>
        /// Status has no EmitDefaultValue flag, so a status of 0 is still written.
        /// </summary>
        [DataMember]
        public int Status
        {
            get { return this.status; }
            set { this.status = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string ErrorContext
        {
            get { return this.errorContext; }
            set { this.errorContext = value; }
        }

        /// <summary>
        /// ErrorContextOverride is kept as a separate field beside ErrorContext, and this class
        /// sets no precedence between the two.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ErrorContextOverride
        {
            get { return this.errorContextOverride; }
            set { this.errorContextOverride = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string ErrorCode
        {
            get { return this.errorCode; }
            set { this.errorCode = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string DeveloperMessage
        {
            get { return this.developerMessage; }
            set { this.developerMessage = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string ExceptionMessage
        {
            get { return this.exceptionMessage; }
            set { this.exceptionMessage = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string UserMessage
        {
            get { return this.userMessage; }
            set { this.userMessage = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string Request
        {
            get { return this.request; }
            set { this.request = value; }
        }
    }
}
