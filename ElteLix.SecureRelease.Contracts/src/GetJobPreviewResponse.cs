/*
 * A message contract that returns a job preview through the inherited stream response. It adds a
 * ContentType header that the receiver must understand and that stays null unless set.
 */
using System;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [System.ServiceModel.MessageContract(WrapperNamespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class GetJobPreviewResponse : BaseJobStreamResponse
    {
        public GetJobPreviewResponse()
        {
        }

        public GetJobPreviewResponse(JobInformation jobInformation)
            : base(jobInformation)
        {
        }

        [System.ServiceModel.MessageHeader(MustUnderstand=true)]
        public string ContentType { get; set; }
    }

}
