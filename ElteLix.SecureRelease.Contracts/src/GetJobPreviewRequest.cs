/*
 * A message contract asking for a preview of selected pages of a job. Pages travels as a header
 * the receiver must understand, and JobData is the message body stream. Both constructors start
 * JobData as an EmptyStream, so a freshly built request already has a body stream.
 */
using System;
using System.IO;
using System.ServiceModel;
using ElteLix.SecureRelease.Contracts.Helpers;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [MessageContract(WrapperNamespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class GetJobPreviewRequest : BaseJobOperationRequestMessageContract
    {
        public GetJobPreviewRequest()
        {
            this.JobData = new EmptyStream();
        }

        public GetJobPreviewRequest(JobInformation jobInformation, string pages)
            : base(jobInformation)
        {
            Pages = pages;
            this.JobData = new EmptyStream();
        }

        /// <summary>
        /// Disposes and clears JobData only during explicit disposal, then lets the base release
        /// its own resources. Setting JobData to null makes a repeated Dispose skip the stream.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.JobData != null)
            {
                this.JobData.Dispose();
                this.JobData = null;
            }
            base.Dispose(disposing);
        }

        [MessageBodyMember]
        public Stream JobData { get; set; }

        [MessageHeader(MustUnderstand = true)]
        public string Pages { get; set; }
    }
}
