using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// No namespace is given here, so this contract uses the default DataContract namespace rather
    /// than the Beacon one used by the others.
    /// </summary>
    [DataContract]
    public class ErrorMessage
    {
        /// <summary>
        /// Always serialized, including when the value is zero.
        /// </summary>
        [DataMember]
        public int Status { get; set; }

        /// <summary>
        /// For logging purpose.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ErrorContext { get; set; }

        /// <summary>
        /// For logging purpose.  Allow the PA Host to override the error context.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ErrorContextOverride { get; set; }

        /// <summary>
        /// For internal use.  Used to identify the errors that are specific to Beacon.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ErrorCode { get; set; }

        /// <summary>
        /// Developer specific comments on what the error could be.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string DeveloperMessage { get; set; }

        /// <summary>
        /// Internal exception returned by the Agent if available
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ExceptionMessage { get; set; }

        /// <summary>
        /// Message that is going to be presented to the end user
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string UserMessage { get; set; }

        /// <summary>
        /// Request data
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Request { get; set; }
    }
}
