/*
 * A job-deletion response that declares no members of its own, so all it carries comes from the
 * base response type.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class DeleteJobResponse : BaseOperationResponseDataContract
    {
        public DeleteJobResponse()
        {
        }
    }
}
