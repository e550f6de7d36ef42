/*
 * A device with an optional id, its information and last update time, comparable for equality with
 * other devices.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.JobService
{
    using System;

    public interface IDevice  : IEquatable<IDevice>
    {
        int? Id { get; }

        DeviceInformation DeviceInformation { get; }

        DateTime LastUpdatedTime { get; }
    }
}
