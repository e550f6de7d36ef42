using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing
{
    /// <summary>
    /// Decides which collected devices are posted to the server. A collection run is framed by
    /// <see cref="CollectionStarted"/> and <see cref="CollectionCompleted"/>; <see cref="Reset"/>
    /// forgets what the filter remembers.
    /// </summary>
    public interface IDeviceProcessFilter
    {
        bool AcceptDevice(Device device);

        void CollectionStarted();

        void CollectionCompleted();

        void Reset();
    }

    /// <summary>
    /// A filter that accepts everything; derived filters override what they check.
    /// </summary>
    public abstract class BaseDeviceProcessFilter : IDeviceProcessFilter
    {
        public virtual bool AcceptDevice(Device device) => true;

        public virtual void CollectionStarted()
        {
        }

        public virtual void CollectionCompleted()
        {
        }

        public virtual void Reset()
        {
        }

        /// <summary>
        /// Adds a reason to the device's filtered reasons.
        /// </summary>
        protected static void AssignFilteredReason(Device device, DeviceFilteredReason reason)
        {
            if (device != null)
            {
                device.FilteredReason = (device.FilteredReason ?? 0) | reason;
            }
        }
    }

    /// <summary>
    /// Rejects devices with an invalid IP or MAC address or without make and model, and devices
    /// whose IP or MAC address was already seen in the same collection run.
    /// </summary>
    public sealed class DeviceAcceptanceFilter : BaseDeviceProcessFilter
    {
        private readonly object lockObj = new object();
        private readonly HashSet<string> seenIPAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> seenMacAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public override bool AcceptDevice(Device device)
        {
            if (device == null)
            {
                return false;
            }

            DeviceFilteredReason reasons = 0;
            if (!IPAddress.TryParse(device.IPAddress ?? string.Empty, out IPAddress address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.Broadcast))
            {
                reasons |= DeviceFilteredReason.InvalidIPAddress;
            }

            string mac = NormalizeMacAddress(device.MacAddress);
            if (!string.IsNullOrEmpty(device.MacAddress) && mac == null)
            {
                reasons |= DeviceFilteredReason.InvalidMacAddress;
            }

            if (string.IsNullOrWhiteSpace(device.Make) || string.IsNullOrWhiteSpace(device.Model))
            {
                reasons |= DeviceFilteredReason.MissingModelDetails;
            }

            lock (this.lockObj)
            {
                if (address != null && !this.seenIPAddresses.Add(address.ToString()))
                {
                    reasons |= DeviceFilteredReason.DuplicateIPAddress;
                }

                if (mac != null && !this.seenMacAddresses.Add(mac))
                {
                    reasons |= DeviceFilteredReason.DuplicateMacAddress;
                }
            }

            if (reasons != 0)
            {
                AssignFilteredReason(device, reasons);
            }

            return reasons == 0;
        }

        public override void CollectionStarted() => this.Reset();

        public override void CollectionCompleted() => this.Reset();

        public override void Reset()
        {
            lock (this.lockObj)
            {
                this.seenIPAddresses.Clear();
                this.seenMacAddresses.Clear();
            }
        }

        /// <summary>
        /// Twelve hex digits (separators removed), or null for an address that is malformed, all zeros or broadcast.
        /// </summary>
        private static string NormalizeMacAddress(string macAddress)
        {
            string digits = new string((macAddress ?? string.Empty).Where(c => c != ':' && c != '-' && c != '.' && c != ' ').ToArray()).ToUpperInvariant();
            bool valid = digits.Length == 12 && digits.All(Uri.IsHexDigit) && digits != "000000000000" && digits != "FFFFFFFFFFFF";
            return valid ? digits : null;
        }
    }
}
