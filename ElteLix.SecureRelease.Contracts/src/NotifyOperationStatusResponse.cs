using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Represents a response to notify job status.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class NotifyOperationStatusResponse : BaseOperationResponseDataContract
    {
    }
}
