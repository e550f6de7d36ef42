namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents a request another service to render and release a particular job.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class PdlRenderJobRequest : BaseJobOperationRequestDataContract
    {
        /// <summary>
        /// Initializes a new instance of the PdlRenderJobRequest class.
        /// </summary>
        public PdlRenderJobRequest()
        : this(Guid.Empty, null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the PdlRenderJobRequest class.
        /// </summary>
        /// <param name="attachmentDocName">The name of the attachment file.</param>
        /// <param name="pdlFilePath">The path to the files to be rendered.</param>
        /// <param name="securedPrintQueues">The printer queues to be used.</param>
        /// <param name="jobInformation">The job information.</param>
        /// <param name="deviceInformation">The device information.</param>
        public PdlRenderJobRequest(string attachmentDocName, string pdlFilePath, List<string> securedPrintQueues, JobInformation jobInformation, DeviceInformation deviceInformation)
        : this(Guid.Empty, jobInformation, deviceInformation)
        {
            // This overwrites the docname that the chained constructor derived from Guid.Empty.
            // AttachmentIdentifier stays Guid.Empty on this path.
            AttachmentDocName = attachmentDocName;
            PdlFilePath = pdlFilePath;
            // The queue list is stored by reference, not copied.
            SecuredPrintQueues = securedPrintQueues;
        }

        /// <summary>
        /// Initializes a new instance of the PdlRenderJobRequest class.
        /// </summary>
        /// <param name="attachmentIdentifier">The guid of the attachment file.</param>
        /// <param name="jobInformation">The job information.</param>
        /// <param name="deviceInformation">The device information.</param>
        public PdlRenderJobRequest(Guid attachmentIdentifier, JobInformation jobInformation, DeviceInformation deviceInformation)
        : base(jobInformation, deviceInformation)
        {
            // Every constructor path ends here, so every request is stamped as contract version
            // 2.0.
            ContractVersion = Constants.InterfaceVersion20;
            AttachmentIdentifier = attachmentIdentifier;
            // The docname defaults to the identifier's string form, for example a 36-character
            // hyphenated guid, so guid-based callers need not supply a name.
            AttachmentDocName = attachmentIdentifier.ToString();
        }

        /// <summary>
        /// Gets or sets the docname of the attachment.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string AttachmentDocName { get; set; }

        /// <summary>
        /// Gets or sets the path to the PDL files required.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string PdlFilePath { get; set; }

        /// <summary>
        /// Gets or sets a list of the printer queues that make up the virtual queue.
        /// </summary>
        [DataMember(IsRequired = true)]
        public List<string> SecuredPrintQueues { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the attachment (for attachment-based solutions)
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        public Guid AttachmentIdentifier { get; set; }
    }
}
