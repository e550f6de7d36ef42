/*
 * A request data contract for listing devices that declares no members, so it carries only what
 * the base request type defines.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class ListDevicesRequest : BaseOperationRequestDataContract
    {
        public ListDevicesRequest()
        {
        }
    }
}
