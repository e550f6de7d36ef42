/*
 * Returns one job's information as a response data contract. The parameterless constructor leaves
 * JobInformation null, while the other stores the given object.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class GetJobInformationResponse : BaseOperationResponseDataContract
    {
        public GetJobInformationResponse()
        {
        }

        public GetJobInformationResponse(JobInformation jobInformation)
        {
            JobInformation = jobInformation;
        }

        [DataMember(IsRequired = true)]
        public JobInformation JobInformation { get; set; }
    }
}
