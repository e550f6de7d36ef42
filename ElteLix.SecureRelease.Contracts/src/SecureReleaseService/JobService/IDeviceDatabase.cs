namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    /// <summary>
    /// Takes the place of the Device Information Provider for the Devices.
    /// </summary>
    public interface IDeviceDatabase
    {
        /// <summary>
        /// Store or Update the given device information.
        /// </summary>
        /// <param name="device">The Device information</param>
        void StoreDevice(IDevice device);

        /// <summary>
        /// Update the device in the database.
        /// </summary>
        /// <param name="device">The Device information to update</param>
        void UpdateDevice(IDevice device);

        /// <summary>
        /// Get the specified device by device id. 
        /// </summary>
        /// <param name="id">The device id.</param>
        /// <returns>A device information</returns>
        IDevice RetrieveDeviceById(int id);

        /// <summary>
        /// Get the specified device by device network address. 
        /// </summary>
        /// <param name="networkAddress">The device network address</param>
        /// <returns>A device information</returns>
        IDevice RetrieveDeviceByNetworkAddress(string networkAddress);
    }
}
