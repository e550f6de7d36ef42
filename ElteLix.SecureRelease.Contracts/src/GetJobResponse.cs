/*
 * A message contract that returns a job through the inherited stream response. Both constructors
 * reach the one that stamps version 4.2, the parameterless one with a null JobInformation.
 */
using System;
using System.ServiceModel;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [MessageContract(WrapperNamespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class GetJobResponse : BaseJobStreamResponse
    {
        public GetJobResponse() : this(null)
        {
        }

        public GetJobResponse(JobInformation jobInformation) : base(jobInformation)
        {
            ContractVersion = new Version(4, 2);
        }
    }
}
