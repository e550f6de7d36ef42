namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    using System.Collections.Generic;

    /// <summary>
    /// Supplies recent print activity, looked up by owner.
    /// </summary>
    public interface IDeviceActivityProvider
    {
        /// <summary>
        /// This method provides a list of Devices which belong to an Owner which have recent print activity
        /// </summary>
        /// <param name="owner">The owner of the devices in question</param>
        /// <returns>A list of Device Information</returns>
        IEnumerable<DeviceInformation> ProvideDevicePrintActivity(string owner);

        /// <summary>
        /// This method relays the User PrintActivity as defined in the Database layer to the calling method
        /// </summary>
        /// <param name="owner">The owner in question</param>
        IEnumerable<IUserDevicePrintActivity> ProvideUserPrintActivity(string owner);
    }
}
