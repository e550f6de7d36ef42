using System.Collections.Generic;
using System.Threading;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;

namespace ElteLix.ManagedPrintServices.Client.Agent;

/// <summary>
/// Interface to persist devices for resending
/// </summary>
public interface IOfflineDeviceProcessor
{
    /// <summary>
    /// Adds devices to the resend list
    /// </summary>
    /// <param name="devices">Devices to be persisted</param>
    /// <param name="taskAction">Action to be resent with</param>
    void AddDevicesForResend(IList<Device> devices, string taskAction);

    /// <summary>
    /// Resend devices
    /// </summary>
    void ResendDevices(CancellationToken cancellationToken);
}
