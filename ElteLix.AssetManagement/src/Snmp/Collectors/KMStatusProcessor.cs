/*
 * Corrects the status that has already been collected for a device reporting a power-down alert.
 * It reads only the data collected so far, not the agent data. When an alert in the GeneralPrinter
 * group has code PowerDown and the error state has ServiceRequested, a new error state without
 * that flag is returned. If no flags remain and that alert is the only one, the device status is
 * also set to Running. Otherwise the result is empty.
 */
using System.Data;
using System.Linq;
using System.Xml.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Collectors;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
    /// <summary>
    /// Provides the Konica Minolta B&amp;W bizhub status data based on data supplied by the agent.
    /// </summary>
    internal sealed class KMStatusProcessor : IAssetDataProcessor, IXmlDocumentation
    {
        /// <inheritdoc />
        public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
        {
            // This processor drops 'ServiceRequested' when the printer reports a power down (sleep mode) alert, as the status is 'unreliable' in this state.
            var resultData = new AssetData();

            var errorState = assetDataCollectedSoFar.GetValueOrDefault<AssetDataEnums.PrinterDetectedErrorState>("Asset.Status.ErrorState");
            var alertsTable = assetDataCollectedSoFar.GetValueOrDefault<DataTable>("Asset.Status.Alerts.Alert");
            // The null-conditional call yields null when there is no alerts table, and the
            // comparison with true treats that as no match.
            if (alertsTable?.AsEnumerable().Any(alert => alert.Field<AssetDataEnums.AlertGroup>("Group") == AssetDataEnums.AlertGroup.GeneralPrinter && alert.Field<AssetDataEnums.AlertCode>("Code") == AssetDataEnums.AlertCode.PowerDown) == true &&
                (errorState & AssetDataEnums.PrinterDetectedErrorState.ServiceRequested) > 0)
            {
                // Only ServiceRequested is cleared, e.g. ServiceRequested|LowToner becomes
                // LowToner, which is not Ok, so the device status is not changed.
                var fixedErrorState = errorState & ~AssetDataEnums.PrinterDetectedErrorState.ServiceRequested;
                resultData["Asset.Status.ErrorState"] = fixedErrorState;
                // A single row, together with the match found above, means the power-down alert is
                // the only alert present.
                if (fixedErrorState == AssetDataEnums.PrinterDetectedErrorState.Ok && alertsTable.Rows.Count == 1)
                {
                    // Device has no other errors, set to 'running'...
                    resultData["Asset.Status.DeviceStatus"] = AssetDataEnums.DeviceStatus.Running;
                }

                // The log entry is written whenever the flag is stripped, whether or not the
                // device status was also set.
                Logger.LogVerbose("[KMStatusProcessor] (Process) Stripping 'ServiceRequested' status error state as device is asleep for device '{0}'.", asset.ToString());
            }

            if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
                SnmpAssetDataOIDSubscriber.PublishEvent(
                    "InstructionProcessed", new AssetCollectDebugEventArgs("KMStatusProcessor", this.GetHashCode().ToString()));
            return resultData;
        }

        /// <inheritdoc />
        public XElement XmlDocumentation
        {
            get
            {
                return XmlDocumentationExtensions.XmlDocumentationElement("KMStatusProcessor")
                        .XmlDocumentationAdd(new XElement("Key", this.GetHashCode().ToString()))
                        .XmlDocumentationAdd(new XElement("Description", string.Format(@"Provides workarounds for KM status reporting issues.")));
            }
        }
    }
}
