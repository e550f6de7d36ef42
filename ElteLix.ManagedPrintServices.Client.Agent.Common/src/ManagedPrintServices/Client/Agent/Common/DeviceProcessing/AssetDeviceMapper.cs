/*
 * Converts one collected asset record into the Device sent to the server. Known keys become typed
 * fields. The four status texts are grouped only when at least one is present. The identifier
 * falls back from the record's own identifier to the MAC address, then make|model|serial, then the
 * IP address. Optionally, all other non-null values are copied as text into Properties. Every text
 * read goes through Text, so a missing, null or blank value reaches the fallbacks uniformly as
 * null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Collectors;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing
{
    /// <summary>
    /// Turns collected asset data into the <see cref="Device"/> the server takes.
    /// </summary>
    public static class AssetDeviceMapper
    {
        /// <summary>
        /// Keys already mapped to fields. ToDevice skips these when copying leftover values, so a
        /// field is not sent twice; a newly mapped key belongs here too.
        /// </summary>
        private static readonly HashSet<string> MappedNames = new HashSet<string>
        {
            AssetDataNames.Identifier, AssetDataNames.IPAddress, AssetDataNames.Hostname, AssetDataNames.MacAddress,
            AssetDataNames.Make, AssetDataNames.Model, AssetDataNames.SerialNumber, AssetDataNames.SystemName,
            AssetDataNames.ReadTime, AssetDataNames.DeviceStatus, AssetDataNames.PrinterStatus, AssetDataNames.ErrorState,
            AssetDataNames.DisplayText, AssetDataNames.SnmpCommunity, AssetDataNames.SnmpPort, AssetDataNames.ProtocolConfigurationName,
        };

        /// <summary>
        /// Maps the asset data; with <paramref name="includeAllValues"/> every other collected value
        /// (meters, supplies, alerts, ...) goes into <see cref="Device.Properties"/>.
        /// </summary>
        public static Device ToDevice(IAssetData assetData, bool includeAllValues)
        {
            // Without this check, a null record would fail later inside Text rather than with a
            // clear argument error.
            if (assetData == null)
            {
                throw new ArgumentNullException(nameof(assetData));
            }

            // ReadTime is converted to UTC only when the stored value is a DateTime; a missing or
            // string value gives the current UTC time. The port is parsed with the invariant
            // culture: "161" gives 161, while "abc" or a missing value gives 0.
            var device = new Device
            {
                IPAddress = Text(assetData, AssetDataNames.IPAddress),
                Hostname = Text(assetData, AssetDataNames.Hostname),
                MacAddress = Text(assetData, AssetDataNames.MacAddress),
                Make = Text(assetData, AssetDataNames.Make),
                Model = Text(assetData, AssetDataNames.Model),
                SerialNumber = Text(assetData, AssetDataNames.SerialNumber),
                SystemName = Text(assetData, AssetDataNames.SystemName),
                ReadTime = assetData.TryGetValue(AssetDataNames.ReadTime, out object readTime) && readTime is DateTime time ? time.ToUniversalTime() : DateTime.UtcNow,
                SnmpSettings = new DeviceSnmpSettings
                {
                    Community = Text(assetData, AssetDataNames.SnmpCommunity),
                    Port = int.TryParse(Text(assetData, AssetDataNames.SnmpPort), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) ? port : 0,
                    ProtocolConfigurationName = Text(assetData, AssetDataNames.ProtocolConfigurationName),
                },
            };

            string deviceState = Text(assetData, AssetDataNames.DeviceStatus);
            string printerStatus = Text(assetData, AssetDataNames.PrinterStatus);
            string errorState = Text(assetData, AssetDataNames.ErrorState);
            string displayText = Text(assetData, AssetDataNames.DisplayText);
            // Status stays null unless some status text exists, so a device with no status data
            // carries no empty status object.
            if (deviceState != null || printerStatus != null || errorState != null || displayText != null)
            {
                device.Status = new DeviceStatus { DeviceState = deviceState, PrinterStatus = printerStatus, ErrorState = errorState, DisplayText = displayText };
            }

            // The device's own identifier, else its MAC address, else make/model/serial number, else its IP address.
            device.Identifier = Text(assetData, AssetDataNames.Identifier)
                ?? device.MacAddress
                ?? (device.SerialNumber != null ? string.Join("|", device.Make, device.Model, device.SerialNumber) : device.IPAddress);

            // Only the values left over after mapping are copied, and null values are skipped.
            if (includeAllValues)
            {
                foreach (var pair in assetData.Where(pair => !MappedNames.Contains(pair.Key) && pair.Value != null))
                {
                    // Invariant conversion keeps numbers independent of the machine's culture: a
                    // meter value of 1234.5 is stored as "1234.5" everywhere.
                    device.Properties[pair.Key] = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                }
            }

            return device;
        }

        private static string Text(IAssetData assetData, string name)
        {
            // Values are turned into text with the invariant culture before the blank check.
            string text = assetData.TryGetValue(name, out object value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
            // For example, "  HP " gives "HP", while "   " or "" gives null, so blank values count
            // as absent.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
    }
}
