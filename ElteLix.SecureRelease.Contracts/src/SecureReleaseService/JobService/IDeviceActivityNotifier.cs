namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    /// <summary>
    /// Notifies about device print activity for a single owner.
    /// </summary>
    public interface IDeviceActivityNotifier
    {
        /// <summary>
        /// Notifies about a Device Print Activity
        /// </summary>
        /// <param name="owner">The owner of the print activity</param>
        /// <param name="device">The device which had recent print activity</param>
        void NotifyDevicePrintActivity(string owner, IDevice device);
    }
}
