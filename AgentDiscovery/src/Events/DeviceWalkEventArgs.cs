/*
 * Event data carrying one Device, set at construction and read-only to consumers, for events
 * raised as devices are walked.
 */
using System;

using Device = ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation.Device;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Events
{
    public class DeviceWalkEventArgs : EventArgs
    {
        public Device Device { get; private set; }

        public DeviceWalkEventArgs(Device device)
        {
            Device = device;
        }
    }
}
