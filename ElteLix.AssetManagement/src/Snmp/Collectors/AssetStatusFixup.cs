/*
 * Folds the printer alert table gathered so far into the error-state flags, so later steps can
 * read one combined status. Process starts from the existing Asset.Status.ErrorState value and
 * walks each alert row in table order. For each row it sets or clears flags by alert code, then
 * writes the result under the same key in a fresh data set. When no alert table exists, or any
 * step throws, the returned data has no keys and the existing state is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Collectors;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.Interfaces;
using static ElteLix.AssetManagement.Collectors.AssetDataEnums;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
	public class AssetStatusFixup : IAssetDataProcessor, IXmlDocumentation
	{
		public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
		{
			IMutableAssetData newAssetData = new AssetData();
			try
			{
				DataTable alerts = assetDataCollectedSoFar.GetValueOrDefault<DataTable>("Asset.Status.Alerts.Alert");

				if (alerts == null)
					return newAssetData;

				// A missing state yields the enum's default value, and flags are added on top of
				// what is read. Flags already set by earlier collectors therefore survive, unless
				// a DoorClosed alert clears DoorOpen.
				PrinterDetectedErrorState state = assetDataCollectedSoFar.GetValueOrDefault<PrinterDetectedErrorState>("Asset.Status.ErrorState");

				foreach (DataRow row in alerts.Rows)
				{
					// Unboxing requires Code to hold an AlertCode or its underlying type. Any
					// other value throws, and the catch below leaves the returned data empty.
					AlertCode alertCode = (AlertCode)row["Code"];
					switch (alertCode)
					{
						case AlertCode.SubunitAlmostEmpty:
						case AlertCode.InputMediaSupplyLow:
							state |= PrinterDetectedErrorState.LowPaper;
							break;
						case AlertCode.SubunitEmpty:
						case AlertCode.InputMediaSupplyEmpty:
							state |= PrinterDetectedErrorState.NoPaper;
							break;
						case AlertCode.SubunitMissing:
						case AlertCode.InputMediaTrayMissing:
							state |= PrinterDetectedErrorState.InputTrayMissing;
							break;
						case AlertCode.Jam:
							state |= PrinterDetectedErrorState.Jammed;
							break;
						case AlertCode.MarkerTonerEmpty:
						case AlertCode.MarkerTonerCartridgeMissing:
							state |= PrinterDetectedErrorState.NoToner;
							break;
						case AlertCode.MarkerTonerAlmostEmpty:
							state |= PrinterDetectedErrorState.LowToner;
							break;
						case AlertCode.DoorOpen:
							state |= PrinterDetectedErrorState.DoorOpen;
							break;
						// Rows are applied in order, so the last door alert wins. DoorOpen
						// followed by DoorClosed leaves DoorOpen clear, while DoorClosed followed
						// by DoorOpen leaves it set.
						case AlertCode.DoorClosed:
							state &= ~PrinterDetectedErrorState.DoorOpen; // Remove the flag
							break;
						default:
							// Unknown
							break;
					}
				}

				newAssetData["Asset.Status.ErrorState"] = state;
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, $"[AssetStatusFixup] Unexpected error processing device alerts");
			}

			return newAssetData;
		}


		public XElement XmlDocumentation =>
			XmlDocumentationExtensions.XmlDocumentationElement("AssetStatusFixup")
				.XmlDocumentationAdd(new XElement("Key",GetHashCode().ToString()))
				.XmlDocumentationAdd(new XElement("Description","Provides workarounds translating alerts into status flags"));
	}
}
