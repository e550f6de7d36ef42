namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.IO;
    using System.ServiceModel;
    using Communications.Contracts;

    /// <summary>
    /// Represents the content of the Replace Job Contents Request message from Evritro Gateway Listener to the JobRepository.
    /// </summary>
    [MessageContract(WrapperNamespace = Constants.Namespace)]
    [Serializable]
    public class ReplaceJobContentsRequest : BaseJobOperationRequestMessageContract
    {
        /// <summary>
        /// Initializes a new instance of the ReplaceJobContentsRequest class.
        /// </summary>
        public ReplaceJobContentsRequest()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ReplaceJobContentsRequest class.
        /// </summary>
        /// <param name="jobInformation">Information about the job to replace.</param>
        public ReplaceJobContentsRequest(JobInformation jobInformation)
            : base(jobInformation)
        {
        }

        /// <summary>
        /// Gets or sets a Stream containing the new data for the job.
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
                // The request owns the replacement stream, so disposing the message closes it. No
                // contract version is stamped by either constructor.
                JobData.Dispose();
                // Clearing the reference makes a repeated Dispose call skip the stream.
                JobData = null;
            }

            // Inherited class, makes any calls required.
            base.Dispose(disposing);
        }
    }
}
