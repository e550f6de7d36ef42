/*
 * Contract that tracks which server holds a job and when users and devices last printed, by owner,
 * server and print group. Each lookup sets an out flag when an outside product could not be
 * reached. Notifications carry a UTC time, and a settable TimeSpan governs notification lifetime.
 */
using System;
using System.Collections.Generic;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.MultiServerJobService
{
    public interface IPrintActivityManager
    {
        ServerInformation FindJobServer(JobInformation job);
        IEnumerable<ServerPrintActivity> FindServerPrintActivity(IEnumerable<string> printGroups, out bool failedToCommunicateWithExternalProduct);
        IEnumerable<PrintActivity> FindUserPrintActivity(IEnumerable<string> owners, IEnumerable<string> printGroups, out bool failedToCommunicateWithExternalProduct);
        void NotifyDevicePrintActivity(string owner, string serverName, string printGroup, DateTime activityTimeUtc, DeviceInformation device);
        void NotifyUserPrintActivity(string owner, string serverName, string printGroup, DateTime activityTimeUtc);
        void RecordJobServer(Guid jobId, string serverName);
        TimeSpan UserPrintActivityNotificationLifetime { get; set; }
    }
}
