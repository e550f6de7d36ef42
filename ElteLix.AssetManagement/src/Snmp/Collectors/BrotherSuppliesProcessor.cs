/*
 * Fills in toner percentages from a raw maintenance blob when the supply table has no usable
 * percent values. Process encodes the #brInfoMaintenance string to bytes one-for-one and walks it
 * as a chain of records. For each four-byte record whose id is in IdColorantMap, it decodes a
 * level and hands it to AssignTonerPercentage, which edits the matching toner row of the
 * Asset.Supplies.Supply table in place. The returned data set carries no keys; the effect lies in
 * the edited rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Collectors;
using ElteLix.AssetManagement.Interfaces;
using ElteLix.AssetManagement.Library.Logging;
using static ElteLix.AssetManagement.Collectors.AssetDataEnums;

namespace ElteLix.AssetManagement.Snmp.Collectors
{
	internal sealed class BrotherSuppliesProcessor : IAssetDataProcessor, IXmlDocumentation
	{
		private static readonly Dictionary<int, string> IdColorantMap = new Dictionary<int, string>
		{
			{111, "black"},
			{112, "cyan"},
			{113, "magenta"},
			{114, "yellow"}
		};

		public IMutableAssetData Process(IAsset asset, IAssetData assetData, IAssetData assetDataCollectedSoFar)
		{
			IMutableAssetData mutatedAssetData = new AssetData();
			string rawMaintenance = assetData.GetValueOrDefault<string>("#brInfoMaintenance");
			DataTable supplies = assetDataCollectedSoFar.GetValueOrDefault<DataTable>("Asset.Supplies.Supply");
			if (rawMaintenance == null || supplies == null)
			{
				return mutatedAssetData;
			}
			try
			{
				// ISO-8859-1 maps each character code 0 to 255 to a single byte of the same value,
				// so the string turns back into the raw bytes.
				byte[] maintenanceBytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(rawMaintenance);
				int offset = 0;
				// Each record is an id byte, one byte not read here, a length byte, then that many
				// data bytes. The loop needs the length byte at offset + 2 to exist.
				while (offset + 2 < maintenanceBytes.Length)
				{
					int id = maintenanceBytes[offset];
					int dataLength = maintenanceBytes[offset + 2];
					// offset + 6 must be in range so the four data bytes at offset + 3 through
					// offset + 6 exist. For example, a record at offset 0 needs at least seven
					// bytes, and the next record then starts at 7.
					if (dataLength == 4 && offset + 6 < maintenanceBytes.Length && IdColorantMap.ContainsKey(id))
					{
						AssignTonerPercentage(supplies, IdColorantMap[id], DecodeTonerPercentage(maintenanceBytes, offset));
					}
					offset += 3 + dataLength;
				}
			}
			catch (Exception ex)
			{
				// A throw, such as int.Parse on a non-numeric Level, stops the walk; rows already
				// adjusted keep their new values and the debug event below is still published.
				Logger.LogError(
					"[BrotherSuppliesProcessor] (Process) Failed to process supply data. {0}",
					ex.Message);
			}
			if (SnmpAssetDataCollectorSettings.IsProfileDebugging)
			{
				SnmpAssetDataOIDSubscriber.PublishEvent(
					"InstructionProcessed",
					new AssetCollectDebugEventArgs(nameof(BrotherSuppliesProcessor), GetHashCode().ToString())
				);
			}
			return mutatedAssetData;
		}

		private static void AssignTonerPercentage(DataTable supplies, string colorant, int? tonerPercentage)
		{
			// Only the first toner row whose colorant matches, ignoring case, is used.
			DataRow supply = (from row in supplies.AsEnumerable()
				where
					row.Field<string>("Type") == ((int)AssetDataEnums.SupplyType.Toner).ToString() &&
					string.Compare(row.Field<string>("Colorant"), colorant, StringComparison.OrdinalIgnoreCase) == 0
				select row)
			.FirstOrDefault();
			if (tonerPercentage.HasValue && supply != null)
			{
				// Rows already in percent with non-negative Level and MaxCapacity are kept as they
				// are. Unit is compared first, so the two parses only run for rows already marked
				// as percent.
				if (
					supply.Field<string>("Unit") != ((int)AssetDataEnums.SupplyUnit.Percent).ToString() ||
					int.Parse(supply.Field<string>("Level")) < 0 ||
					int.Parse(supply.Field<string>("MaxCapacity")) < 0
				)
				{
					Logger.LogVerbose(
						"[BrotherSuppliesProcessor] (Process) Adjusting {0} toner to {1}%.",
						colorant, tonerPercentage
					);
					supply.SetField("Level", (int)tonerPercentage);
					supply.SetField("MaxCapacity", 100);
					supply.SetField("Unit", (int)AssetDataEnums.SupplyUnit.Percent);
				}
			}
		}

		/// <summary>
		/// Decode the next 4 bytes as an Int32 or return null if the value is not in the
		/// expected range.
		///
		/// .NET platforms can be big or little endian. Flipping on little endian systems
		/// to be consistent with the other platform.
		/// </summary>
		private static int? DecodeTonerPercentage(byte[] maintenanceBytes, int offset)
		{
			// The reversal is done in place on the array Process is walking. This does not disturb
			// the walk, because those bytes are never read again as an id or length.
			if (BitConverter.IsLittleEndian)
			{
				Array.Reverse(maintenanceBytes, offset + 3, 4);
			}
			int? tonerLevel = BitConverter.ToInt32(maintenanceBytes, offset + 3);
			// Values 0 to 10000 are read as hundredths and integer division truncates, so 7550
			// gives 75. Anything outside that range gives null and the row is left untouched.
			return tonerLevel >= 0 && tonerLevel <= 10000 ? tonerLevel / 100 : null;
		}

		public XElement XmlDocumentation =>
			XmlDocumentationExtensions.XmlDocumentationElement("BrotherSuppliesProcessor")
				.XmlDocumentationAdd(new XElement("Key", GetHashCode().ToString()))
				.XmlDocumentationAdd(new XElement(
					"Description",
					$"Decodes toner levels for Brother models."));
	}
}
