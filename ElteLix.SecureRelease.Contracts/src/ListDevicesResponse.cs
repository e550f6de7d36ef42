/*
 * Returns devices as a list of DeviceInformation entries in a response data contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class ListDevicesResponse : BaseOperationResponseDataContract
    {
        #region Constructors

        /// <summary>
        /// Starts with an empty list, so Devices is non-null after default construction. The other
        /// constructor stores the supplied list reference as is, including null.
        /// </summary>
        public ListDevicesResponse() : this(new List<DeviceInformation>())
        {
        }

        public ListDevicesResponse(IList<DeviceInformation> devices)
        {
            Devices = devices;
        }
        #endregion

        #region Properties
        [DataMember(IsRequired = true)]
        public IList<DeviceInformation> Devices { get; set; }
        #endregion
    }
}
