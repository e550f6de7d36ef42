using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Describes a Warning.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.securerelease.example/SecureRelease/Contracts")]
    public class WarningInformation : BasePropertyStorageDataContract
    {
        /// <summary>
        /// Uses empty strings rather than null, so the default instance passes the null checks
        /// below.
        /// </summary>
        public WarningInformation()
            : this(WarningCode.Unknown, string.Empty, string.Empty)
        {
        }

        public WarningInformation(WarningCode code, string message)
            : this(code, message, string.Empty)
        {
        }

        public WarningInformation(WarningCode code, string message, string serverName)
        {
            // Only the constructor enforces non-null text; the property setters accept null. Empty
            // strings are allowed.
            ArgumentValidator.ValidateArgumentNotNull("message", message);
            ArgumentValidator.ValidateArgumentNotNull("serverName", serverName);

            this.Code = code;
            this.Message = message;
            this.ServerName = serverName;
        }

        /// <summary>
        /// Gets or sets the code for this Warning Information.
        /// </summary>
        [DataMember(IsRequired = true)]
        public WarningCode Code { get; set; }

        /// <summary>
        /// Gets or sets the description of the warning.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the server name.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string ServerName { get; set; }
    }
}
