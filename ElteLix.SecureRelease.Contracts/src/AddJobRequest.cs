namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.IO;
    using System.ServiceModel;
    using Communications.Contracts;

    /// <summary>
    /// Represents the content of the Add Job Request message from Evritro Submit Gateway to the JobRepository.
    /// </summary>
    [MessageContract(WrapperNamespace = Constants.Namespace)]
    [Serializable]
    public class AddJobRequest : BaseJobOperationRequestMessageContract
    {
        /// <summary>
        /// Initializes a new instance of the AddJobRequest class.
        /// </summary>
        public AddJobRequest()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the AddJobRequest class.
        /// </summary>
        /// <param name="jobInformation">The job information.</param>
        public AddJobRequest(JobInformation jobInformation)
            : base(jobInformation)
        {
            // Every AddJobRequest is stamped as contract version 2.0, whichever constructor is
            // used. The parameterless constructor reaches this line with null job information.
            ContractVersion = Constants.InterfaceVersion20;
        }

        /// <summary>
        /// Determines whether the item is a Attachment.
        /// </summary>
        [MessageHeader(MustUnderstand = false)]
        public bool IsAttachment { get; set; }

        /// <summary>
        /// Gets or sets the parent identifier
        /// </summary>
        [MessageHeader(MustUnderstand = false)]
        public string ParentIdentifier { get; set; }

        /// <summary>
        /// Gets or sets a Stream containing the data for the job.
        /// </summary>
        [MessageBodyMember]
        public Stream JobData { get; set; }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources, <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // If disposing, we dispose of items that we own.
            if (disposing && (JobData != null))
            {
                // The request owns the job stream, so disposing the message closes it. Callers
                // must not use the stream after disposal.
                JobData.Dispose();
                // Clearing the reference makes a second Dispose call skip the stream instead of
                // disposing it again.
                JobData = null;
            }

            // Inherited class, makes any calls required.
            base.Dispose(disposing);
        }
    }
}
