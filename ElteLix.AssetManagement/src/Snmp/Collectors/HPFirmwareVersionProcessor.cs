/*
 * Builds the 'Asset.FirmwareVersion' value from HP values the agent has already collected. It
 * takes the firmware date code first and, only when that is empty, the FMVER field inside the
 * device info string. It then appends a firmware revision, read directly or looked up by printer
 * name in the upgradable devices table. The value goes into a fresh AssetData that holds only that
 * key, and nothing is written when no version can be found.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
    /// <summary>
    /// Provides the 'Asset.FirmwareVersion' based on data supplied by the agent.
    /// </summary>
    internal sealed class HPFirmwareVersionProcessor : IAssetDataProcessor, IXmlDocumentation
    {
        /// <inheritdoc />
        public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            var resultData = new AssetData();

            // The leading '?' characters are removed here, so an all-'?' date code counts as empty
            // and the device info fallback is used.
            var hpFirmwareDateCode = assetData.GetValueOrDefault<string>("#hpFirmwareDateCode").IfNotNull(s => s.TrimStart('?'));

            var hpDeviceInfo = assetData.GetValueOrDefault<string>("#hpDeviceInfo");

            var firmwareVersion = hpFirmwareDateCode;
            if (string.IsNullOrEmpty(firmwareVersion) && !string.IsNullOrEmpty(hpDeviceInfo))
            {
                // The search runs on an upper-cased copy so "fmver:" also matches, and the index
                // is then applied to the original string.
                var fmverIndex = hpDeviceInfo.ToUpperInvariant().IndexOf("FMVER:");
                if (fmverIndex != -1)
                {
                    var fmverEndIndex = hpDeviceInfo.IndexOf(';', fmverIndex);
                    var fmverStartIndex = fmverIndex + "FMVER:".Length;
                    // The field runs to the next ';' or to the end of the string, e.g.
                    // "MFG:X;FMVER:2.1;CMD:Y" gives index 6, start 12 and end 15, so "2.1" is
                    // taken.
                    firmwareVersion = hpDeviceInfo.Substring(fmverStartIndex, (fmverEndIndex == -1) ? hpDeviceInfo.Length - fmverStartIndex : fmverEndIndex - fmverStartIndex);
                }
            }

            var firmwareRevision = assetData.GetValueOrDefault<string>("#hpFirmwareRevision").IfNotNull(s => s.TrimStart('?'));
            var printerName = assetData.GetValueOrDefault<string>("#hpPrinterName");
            var fmAddinAvailableMemory = assetData.GetValueOrDefault<DataTable>("#hpUpgradableDevices");

            if (string.IsNullOrEmpty(firmwareRevision) && fmAddinAvailableMemory != null && !string.IsNullOrEmpty(printerName))
            {
                // This takes the Version of the first row whose trimmed Name equals the trimmed
                // printer name, ignoring case, and yields null when no row matches.
                firmwareRevision = fmAddinAvailableMemory.AsEnumerable().Where(row => string.Compare(((string)row["Name"]).Trim(), printerName.Trim(), StringComparison.OrdinalIgnoreCase) == 0).Select(row => ((string)row["Version"]).Trim()).FirstOrDefault();
            }

            if (!string.IsNullOrEmpty(firmwareRevision) && firmwareRevision != firmwareVersion)
            {
                // The revision is appended only when it differs from the version, e.g. "20200101"
                // and "5.1" give "20200101 5.1", while equal values are not doubled.
                firmwareVersion = !string.IsNullOrEmpty(firmwareVersion) ? firmwareVersion + " " + firmwareRevision : firmwareRevision;
            }

            if (!string.IsNullOrEmpty(firmwareVersion))
            {
                // The trim is repeated because a version taken from FMVER was not trimmed earlier.
                resultData["Asset.FirmwareVersion"] = firmwareVersion.TrimStart('?');
            }

            // The hash code sent here is the same Key that XmlDocumentation reports, so a debug
            // event can be matched to this instance.
            if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
                SnmpAssetDataOIDSubscriber.PublishEvent(
                    "InstructionProcessed", new AssetCollectDebugEventArgs("HPFirmwareVersionProcessor", this.GetHashCode().ToString()));
            return resultData;
        }

        /// <inheritdoc />
        public XElement XmlDocumentation
        {
            get
            {
                return XmlDocumentationExtensions.XmlDocumentationElement("HPFirmwareVersionProcessor")
                        .XmlDocumentationAdd(new XElement("Key", this.GetHashCode().ToString()))
                        .XmlDocumentationAdd(new XElement("Description", string.Format(@"Derives the HP firmware version from the HP firmware date code, device info, and printer name.")));
            }
        }
    }
}
