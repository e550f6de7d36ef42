/*
 * Response contract with no members of its own; anything it carries comes from
 * BaseOperationResponseDataContract, and it is serialized under the shared contracts namespace.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// The response to a transfer status notification.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class NotifyTransferStatusResponse : BaseOperationResponseDataContract
    {
        public NotifyTransferStatusResponse()
        {
        }
    }
}
