namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using Communications.Contracts;

    /// <summary>
    /// Body of TransferJobRequest. The constructor validates nothing, so an empty Guid or a null
    /// owner or server name passes through.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class TransferJobRequestContent : BaseDataContract
    {
        public TransferJobRequestContent()
        {
        }

        public TransferJobRequestContent(Guid jobIdentifier, string owner, string serverName)
        {
            JobIdentifier = jobIdentifier;
            Owner = owner;
            ServerName = serverName;
        }

        [DataMember(IsRequired = true)]
        public Guid JobIdentifier { get; set; }

        [DataMember(IsRequired = true)]
        public string Owner { get; set; }

        [DataMember(IsRequired = true)]
        public string ServerName { get; set; }
    }

    /// <summary>
    /// Instigated by a job release operation, when transferring a job with any logon or
    /// logoff operations. The role of the release station is to start the copying of the
    /// job from the initial job store system to the final job store, via a http streamed
    /// operation. Requests are sent to the destination server from the initial station, to
    /// then negotiate the stream.
    /// </summary>
    [Serializable]
    [MessageContract(WrapperNamespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class TransferJobRequest : BaseOperationRequestMessageContract
    {
        /// <summary>
        /// Content stays null until assigned.
        /// </summary>
        public TransferJobRequest()
            : this(null)
        {
        }

        public TransferJobRequest(TransferJobRequestContent content)
        {
            // 4.2 matches Settings and TransferJobResponse.
            ContractVersion = new Version(4, 2);
            Content = content;
        }

        /// <summary>
        /// The whole payload travels as this single body member, so members added to the content
        /// class change the message body.
        /// </summary>
        [MessageBodyMember]
        public TransferJobRequestContent Content { get; set; }
    }
}
