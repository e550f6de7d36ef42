namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System.Collections.Generic;

    /// <summary>
    /// Supplies device records to the service.
    /// </summary>
    public interface IDeviceInformationProvider
    {
        /// <summary>
        /// Lists all known Device Information records
        /// </summary>
        IList<DeviceInformation> ListDevices();

        /// <summary>
        /// Returns the Printer Group name for the device.  This would mostly be for
        /// the vendor's own devices and their concept of printer groups.  Should be fast
        /// because it will be called a lot.
        /// </summary>
        /// <param name="deviceId">The SecureRelease database identifier for the device</param>
        /// <returns>The names of all printer groups of which the given device is a member</returns>
        IList<string> FindPrintGroupsForDevice(int deviceId);

        /// <summary>
        /// Return the information about the device of the given ID.
        /// </summary>
        /// <param name="deviceId">The unique Device identifier.</param>
        /// <returns>Null if not found, a Device otherwise.</returns>
        DeviceInformation FindDevice(int deviceId);

        /// <summary>
        /// Returns a list of devices available to the indicated users on any of
        /// the named servers
        /// </summary>
        /// <param name="owners">A list of owners in question</param>
        /// <param name="serverNames">A list of server names to check</param>
        /// <returns>The set of unique devices</returns>
        IList<DeviceInformation> FindDevicesForUser(IList<string> owners, IList<string> serverNames);
    }
}
