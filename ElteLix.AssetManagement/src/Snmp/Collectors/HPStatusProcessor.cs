/*
 * Turns the integer flags of the HP generalDeviceStatus table into a device status, a printer
 * status and a set of error flags. Device and printer status come from a precedence chain (line
 * offline, then initializing, then waiting, then busy or printing), and any flag that is not set
 * leaves the defaults Running and Idle. Error flags are OR-ed together independently of that
 * chain. Each result key, including the display text, is written only when the data collected so
 * far has no value for it, so earlier sources take precedence.
 */
using System.Linq;
using System.Xml.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Collectors;
using ElteLix.AssetManagement.Interfaces;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
    /// <summary>
    /// Provides the HP status data based on the HP 'generalDeviceStatus' table data supplied by the agent.
    /// </summary>
    internal sealed class HPStatusProcessor : IAssetDataProcessor, IXmlDocumentation
    {
        /// <inheritdoc />
        public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            var hpResultData = new AssetData();

            // The HP display text fills the key only when the data collected so far has an empty
            // display text.
            if (string.IsNullOrEmpty(assetDataCollectedSoFar.GetValueOrDefault<string>("Asset.Status.DisplayText")))
            {
                hpResultData["Asset.Status.DisplayText"] = assetData.GetValueOrDefault<string>("#gdStatusDisplay");
            }

            // With every flag at zero or missing, the result is Running, Idle and Ok.
            var deviceStatus = AssetDataEnums.DeviceStatus.Running;
            var printerStatus = AssetDataEnums.PrinterStatus.Idle;
            var errorState = AssetDataEnums.PrinterDetectedErrorState.Ok;

            // NOTE: As per new HP ‘generalDeviceStatus’ table (per HP docs) we can assume LineState > 0 means printer offline
            var lineState = assetData.GetValueOrDefault<int>("#gdStatusLineState");
            var statusBusy = assetData.GetValueOrDefault<int>("#gdStatusBusy");
            var statusWait = assetData.GetValueOrDefault<int>("#gdStatusWait");
            var statusInit = assetData.GetValueOrDefault<int>("#gdStatusInitialize");
            var statusPrinting = assetData.GetValueOrDefault<int>("#gdStatusPrinting");

            // Only the first matching branch applies, e.g. LineState 1 with Printing 1 gives Down,
            // Other and Offline rather than Printing.
            if (lineState > 0)
            {
                deviceStatus = AssetDataEnums.DeviceStatus.Down;
                printerStatus = AssetDataEnums.PrinterStatus.Other;
                errorState |= AssetDataEnums.PrinterDetectedErrorState.Offline;
            }
            else if (statusInit > 0)
            {
                deviceStatus = AssetDataEnums.DeviceStatus.Testing;
                printerStatus = AssetDataEnums.PrinterStatus.Warmup;
            }
            else if (statusWait > 0)
            {
                // This repeats the defaults but stops the busy and printing branch, so Wait 1 with
                // Printing 1 still reports Idle.
                deviceStatus = AssetDataEnums.DeviceStatus.Running;
                printerStatus = AssetDataEnums.PrinterStatus.Idle;
            }
            else if (statusBusy > 0 || statusPrinting > 0)
            {
                deviceStatus = AssetDataEnums.DeviceStatus.Running;
                printerStatus = AssetDataEnums.PrinterStatus.Printing;
            }

            var hasPaperState = assetData.GetValueOrDefault<int>("#gdStatusPaperState");
            var needsIntervention = assetData.GetValueOrDefault<int>("#gdStatusInterventionState");
            // A positive paper state or intervention state both map to ServiceRequested.
            if (hasPaperState > 0 || needsIntervention > 0)
            {
                errorState |= AssetDataEnums.PrinterDetectedErrorState.ServiceRequested;
            }

            var paperOut = assetData.GetValueOrDefault<int>("#gdStatusPaperOut");
            if (paperOut > 0)
            {
                // Paper out sets both LowPaper and NoPaper.
                errorState |= AssetDataEnums.PrinterDetectedErrorState.LowPaper | AssetDataEnums.PrinterDetectedErrorState.NoPaper;
            }

            var paperJammed = assetData.GetValueOrDefault<int>("#gdStatusPaperJam");
            if (paperJammed > 0)
            {
                errorState |= AssetDataEnums.PrinterDetectedErrorState.Jammed;
            }

            var tonerLow = assetData.GetValueOrDefault<int>("#gdStatusTonerLow");
            // The value 2 sets only NoToner, and any other positive value sets LowToner, e.g. 1
            // gives LowToner while 0 or a negative value adds nothing.
            if (tonerLow == 2)
            {
                errorState |= AssetDataEnums.PrinterDetectedErrorState.NoToner;
            }
            else if (tonerLow > 0)
            {
                errorState |= AssetDataEnums.PrinterDetectedErrorState.LowToner;
            }

            var doorOpen = assetData.GetValueOrDefault<int>("#gdStatusDoorOpen");
            if (doorOpen > 0)
            {
                errorState |= AssetDataEnums.PrinterDetectedErrorState.DoorOpen;
            }

            var outputFull = assetData.GetValueOrDefault<int>("#gdStatusPaperOutput");
            if (outputFull > 0)
            {
                // A positive output value sets both OutputNearFull and OutputFull.
                errorState |= AssetDataEnums.PrinterDetectedErrorState.OutputNearFull | AssetDataEnums.PrinterDetectedErrorState.OutputFull;
            }

            // Each status key is checked separately, so this processor can fill one missing key
            // while leaving the others from earlier sources untouched.
            if (!assetDataCollectedSoFar.HasValueFor("Asset.Status.DeviceStatus"))
                hpResultData["Asset.Status.DeviceStatus"] = deviceStatus;
            if (!assetDataCollectedSoFar.HasValueFor("Asset.Status.PrinterStatus"))
                hpResultData["Asset.Status.PrinterStatus"] = printerStatus;
            if (!assetDataCollectedSoFar.HasValueFor("Asset.Status.ErrorState"))
                hpResultData["Asset.Status.ErrorState"] = errorState;

            if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
                SnmpAssetDataOIDSubscriber.PublishEvent(
                    "InstructionProcessed", new AssetCollectDebugEventArgs("HPStatusProcessor", this.GetHashCode().ToString()));
            return hpResultData;
        }

        /// <inheritdoc />
        public XElement XmlDocumentation
        {
            get
            {
                return XmlDocumentationExtensions.XmlDocumentationElement("HPStatusProcessor")
                        .XmlDocumentationAdd(new XElement("Key", this.GetHashCode().ToString()))
                        .XmlDocumentationAdd(new XElement("Description", string.Format(@"Provides any missing status information derived from the HP generalDeviceStatus table.")));
            }
        }
    }
}
