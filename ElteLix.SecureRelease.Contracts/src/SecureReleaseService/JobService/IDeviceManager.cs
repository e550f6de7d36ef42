namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    /// <summary>
    /// Returns null when no device matches the given id.
    /// </summary>
    public interface IDeviceManager
    {
        /// <summary>
        /// This method returns the device which represents the given device id.
        /// If no device with that id exists, it will return null.
        /// </summary>
        /// <param name="deviceId">The device id in question</param>
        /// <returns>A device matching the device id, or null</returns>
        IDevice GetDevice(int deviceId);
    }
}
