/*
 * Reports an owner's print activity at a UTC time on a server and print group, with or without the
 * device involved.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;

    public interface IPrintActivityNotifier
    {
        void NotifyDevicePrintActivity(string owner, string serverName, string printGroup, DateTime activityTimeUtc, DeviceInformation device);

        void NotifyUserPrintActivity(string owner, string serverName, string printGroup, DateTime activityTimeUtc);
    }
}
