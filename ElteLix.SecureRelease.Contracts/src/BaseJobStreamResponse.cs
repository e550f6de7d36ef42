namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.IO;
    using System.ServiceModel;
    using Communications.Contracts;

    /// <summary>
    /// Message contract that defines the base response for all streaming jobs operations initiated via the Gateway Listener.
    /// </summary>
    [MessageContract(WrapperNamespace = Constants.Namespace)]
    [Serializable]
    public abstract class BaseJobStreamResponse : BaseOperationResponseMessageContract
    {
        /// <summary>
        /// Initializes a new instance of the BaseJobStreamResponse class.
        /// </summary>
        public BaseJobStreamResponse()
        {
        }

        /// <summary>
        /// Initializes a new instance of the BaseJobStreamResponse class
        /// </summary>
        /// <param name="jobInformation">The job information to be included in the response.</param>
        public BaseJobStreamResponse(JobInformation jobInformation)
        {
            // Only the job information is set. Warnings stays null because the base parameterless
            // constructor runs, and no contract version is stamped.
            JobInformation = jobInformation;
        }

        /// <summary>
        /// Gets or sets a Job Information.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public JobInformation JobInformation { get; set; }

        /// <summary>
        /// Gets or sets a Stream object containing the job.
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
                // The response owns the job stream, so disposing the message closes it. Consumers
                // must finish reading before they dispose.
                JobData.Dispose();
                // Clearing the reference makes a repeated Dispose call skip the stream.
                JobData = null;
            }

            // Inherited class, makes any calls required.
            base.Dispose(disposing);
        }
    }
}
