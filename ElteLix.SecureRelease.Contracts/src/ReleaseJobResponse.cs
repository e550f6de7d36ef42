using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Represents a response to release a job.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class ReleaseJobResponse : BaseOperationResponseDataContract
    {
        public ReleaseJobResponse()
        {
            // Release responses are stamped with contract version 4.2, matching ReleaseJobRequest.
            ContractVersion = new Version(4, 2);
        }
    }
}
