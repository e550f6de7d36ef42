/*
 * A message contract requesting a job. The parameterless constructor passes a null JobInformation,
 * so both paths set ContractVersion to 4.2 after the base constructor has run.
 */
using System;
using System.ServiceModel;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [MessageContract(WrapperNamespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class GetJobRequest : BaseJobOperationRequestMessageContract
    {
        public GetJobRequest() 
            : this(null)
        {
        }

        public GetJobRequest(JobInformation jobInformation) 
            : base(jobInformation)
        {
            ContractVersion = new Version(4, 2);
        }
    }
}
