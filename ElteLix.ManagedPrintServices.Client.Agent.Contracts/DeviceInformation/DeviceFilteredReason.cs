using System;
using System.Runtime.Serialization;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing
{
    /// <summary>
    /// Why a device filter rejected a device (flags: a device can fail several checks).
    /// Kept in the contracts assembly because <c>Device.FilteredReason</c> carries it.
    /// </summary>
    [Flags]
    [DataContract(Namespace = "http://schemas.eltelix.example/ManagedPrintServices/Agent")]
    public enum DeviceFilteredReason
    {
        [EnumMember] InvalidIPAddress = 1,
        [EnumMember] InvalidMacAddress = 2,
        [EnumMember] DuplicateIPAddress = 4,
        [EnumMember] DuplicateMacAddress = 8,
        [EnumMember] MissingModelDetails = 16,
        [EnumMember] InvalidDeviceInformation = 32,
        [EnumMember] DeviceStatusNotChanged = 64,
    }
}
