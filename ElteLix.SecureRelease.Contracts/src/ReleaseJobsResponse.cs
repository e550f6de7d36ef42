using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Represents the response for a release jobs request.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class ReleaseJobsResponse : BaseOperationResponseDataContract
    {
    }
}
