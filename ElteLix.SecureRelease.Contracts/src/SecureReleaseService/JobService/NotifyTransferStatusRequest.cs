/*
 * Request contract reporting whether a job's transfer succeeded, identified by job id and server
 * name, with all three members marked required for data-contract serialization.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// Sent from the destination release server to the job origin server (release station).
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class NotifyTransferStatusRequest : BaseOperationRequestDataContract
    {
        /// <summary>
        /// Parameterless constructor leaves the job id as an empty Guid, the server name null and
        /// Success false.
        /// </summary>
        public NotifyTransferStatusRequest()
        {
        }

        /// <summary>
        /// Shorthand that reports Success as false; to report success, use the three-argument form
        /// or set Success afterwards.
        /// </summary>
        public NotifyTransferStatusRequest(Guid jobIdentifier, string serverName)
            : this(jobIdentifier, serverName, false)
        {
        }

        public NotifyTransferStatusRequest(Guid jobIdentifier, string serverName, bool success)
        {
            JobIdentifier = jobIdentifier;
            ServerName = serverName;
            Success = success;
        }

        [DataMember(IsRequired = true)]
        public Guid JobIdentifier { get; set; }

        [DataMember(IsRequired = true)]
        public string ServerName { get; set; }

        [DataMember(IsRequired = true)]
        public bool Success { get; set; }
    }
}
