/*
 * Rejects repeat reports of a device whose status has not changed within an expiry window. The
 * last accepted Device is kept per Identifier. A device passes when it is unknown, when its cached
 * entry's ReadTime is older than the window, or when its status differs from the cached one, and
 * then it replaces that entry. A periodic cleanup timer removes expired entries and disables
 * itself once the cache is empty. AddOrUpdateDevice re-enables it. All reads and writes of the
 * cache also take lockObj, so a check and its update happen as one step.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent
{
    using System;
    using System.Collections.Concurrent;
    using ElteLix.AssetManagement.Library.ExtensionMethods;
    using ElteLix.ManagedPrintServices.Client.Agent.Common;
    using ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing;
    using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
    using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;

    /// <summary>
    /// The filter to mainly check the device status change within within a timespan.
    /// </summary>
    internal sealed class StatusTransitionFilter : BaseDeviceProcessFilter, IDisposable
    {
        private readonly object lockObj = new object();
        private readonly System.Timers.Timer cleanupTimer;

        /// <summary>
        /// Keyed by Device.Identifier with the default ordinal comparer, so identifiers differing
        /// only in case are separate entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, Device> cachedDevices;

        // the interval to do device expired check
        private TimeSpan cacheExpireTimeInterval;

        public StatusTransitionFilter(TimeSpan cacheCleanupInterval, TimeSpan cacheExpireTimeInterval)
        {
            this.cacheExpireTimeInterval = cacheExpireTimeInterval;
            this.cachedDevices = new ConcurrentDictionary<string, Device>();

            // cleanup timer interval can't be longer than 48 hours.
            this.cleanupTimer = new System.Timers.Timer(Math.Min(
                    cacheCleanupInterval.TotalMilliseconds,
                    TimeSpan.FromHours(48).TotalMilliseconds));
            // The timer starts disabled and is first enabled by AddOrUpdateDevice. AutoReset is
            // left at its default, so it keeps firing until RemoveExpiredDevices turns it off.
            this.cleanupTimer.Elapsed += (_, _) =>
            {
                this.RemoveExpiredDevices();
            };
        }

        /// <inheritdoc cref="IDeviceProcessFilter.AcceptDevice(Device)"/>
        public override bool AcceptDevice(Device device)
        {
            if (device != null && !string.IsNullOrEmpty(device.Identifier) && device.Status != null)
            {
                lock (lockObj)
                {
                    // A key mapped to a null value is treated the same as an unknown device.
                    if (cachedDevices.TryGetValue(device.Identifier, out var cachedDevice) && cachedDevice != null)
                    {
                        // With a 60-minute window, a cached entry read 30 minutes ago with the
                        // same status rejects the new report. One read 90 minutes ago, or any
                        // status change, accepts it and makes it the new baseline.
                        if (IsCachedDeviceExpiredOrDifferentStatus(cachedDevice, device))
                        {
                            AddOrUpdateDevice(device);

                            return true;
                        }
                        else
                        {
                            Logger.Log(string.Format("[StatusTransitionFilter] (AcceptDevice) Device({0}) status hasn't change in last {1} minutes, won't be accepted", device.Identifier, cacheExpireTimeInterval.TotalMinutes));

                            AssignFilteredReason(device, DeviceFilteredReason.DeviceStatusNotChanged);

                            return false;
                        }
                    }
                    else
                    {
                        // A device is always accepted the first time it is seen, and it becomes
                        // the baseline for later reports.
                        AddOrUpdateDevice(device);
                        return true;
                    }
                }
            }
            else
            {
                Logger.Log("[StatusTransitionFilter] (AcceptDevice) device or device's identifier or device's status is null or empty, won't be accepted");

                AssignFilteredReason(device, DeviceFilteredReason.InvalidDeviceInformation);

                return false;
            }
        }

        /// <summary>
        /// After a reset, the next report of every device is accepted again, as if first seen.
        /// </summary>
        public override void Reset()
        {
            Logger.Log("[StatusTransitionFilter] (Reset) Clear all cached devices...");

            lock (lockObj)
            {
                cachedDevices.Clear();
            }
        }

        private void RemoveExpiredDevices()
        {
            lock (lockObj)
            {
                // Enumerating a ConcurrentDictionary while removing from it does not throw, so
                // expired entries can be removed during this loop.
                foreach (var kv in cachedDevices)
                {
                    string identifier = kv.Key;
                    try
                    {
                        // TryRemove keeps an entry that is already gone from being logged as
                        // removed.
                        if (IsCachedDeviceExpired(kv.Value) && cachedDevices.TryRemove(kv.Key, out _))
                        {
                            Logger.Log($"[StatusTransitionFilter] (cleanupTimer_Elapsed) CachedDevice({identifier}) expired and removed from the cached list");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, $"[StatusTransitionFilter] (cleanupTimer_Elapsed) Failed to remove the expired cached device({identifier}) from the cached list");
                    }
                }

                // Stops periodic ticks while there is nothing to expire.
                if (cachedDevices.Count == 0)
                {
                    cleanupTimer.IfNotNull(t => t.Enabled = false);
                }
            }
        }

        private void AddOrUpdateDevice(Device device)
        {
            // Every insert makes sure cleanup is running, because RemoveExpiredDevices may have
            // disabled the timer when the cache emptied.
            if (!cleanupTimer.Enabled)
            {
                cleanupTimer.Enabled = true;
            }

            try
            {
                // An existing entry is overwritten, so the newest ReadTime and Status become the
                // reference for later checks.
                cachedDevices.AddOrUpdate(device.Identifier, device, (_, _) => device);

                Logger.Log($"[StatusTransitionFilter] (AddOrUpdateDevice) Device({device.Identifier}) added into the cached list");
            }
            catch (Exception e)
            {
                Logger.LogError(e, $"[StatusTransitionFilter] (AddOrUpdateDevice) Failed to add or update the new device({device.Identifier}). {e.Message}");
            }
        }

        private bool IsCachedDeviceExpiredOrDifferentStatus(Device cachedItem, Device newItem)
        {
            // A null status on either side counts as a change, so the device is accepted.
            return IsCachedDeviceExpired(cachedItem) || cachedItem.Status == null || newItem.Status == null || !cachedItem.Status.Equals(newItem.Status);
        }

        private bool IsCachedDeviceExpired(Device device)
        {
            // The age must strictly exceed the window. An entry exactly as old as the interval
            // still counts as current.
            return DateTime.UtcNow.Subtract(device.ReadTime) > cacheExpireTimeInterval;
        }

        /// <summary>
        /// Reads the count under lockObj, so it is consistent with any check or cleanup in
        /// progress.
        /// </summary>
        internal int CachedDevicesCount
        {
            get
            {
                lock (lockObj)
                {
                    return cachedDevices.Count;
                }
            }
        }

        public void Dispose()
        {
            cleanupTimer.Close();
        }
    }
}
