/*
 * Orders Device rows in a list view by the columns in the base comparer's sort list. Each column's
 * text is compared in turn, and the first column where the two devices differ decides the order.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery {

	using System;

	using Common.Logging;
	using Contracts.DeviceInformation;
	using Properties;

	internal sealed class DeviceSorter : ListViewCustomComparer {
		public override int Compare(object x, object y) {
			// Any exception, such as a cast failing because an argument is not a Device, is caught
			// and the pair is treated as equal.
			try {
				Device xDevice = (Device)x;
				Device yDevice = (Device)y;

				// Null devices sort before any non-null device, and two nulls are equal.
				if (xDevice == null && yDevice == null) {
					return 0;
				}

				if (xDevice == null) {
					return -1;
				}

				if (yDevice == null) {
					return 1;
				}

				string xComp = string.Empty;
				string yComp = string.Empty;
				int result = 0;
				// Columns are tried in the order GetSortColumnList returns them. A column that
				// matches none of the headers keeps the previous column's strings, or empty
				// strings if it comes first.
				foreach (string column in GetSortColumnList()) {
					if (column.Equals(Resources.UIColumnSystemNameHeaderText, StringComparison.OrdinalIgnoreCase)) {
						xComp = xDevice.SystemName;
						yComp = yDevice.SystemName;
					}
					else if (column.Equals(Resources.UIColumnMakeHeaderText, StringComparison.OrdinalIgnoreCase)) {
						xComp = xDevice.Make;
						yComp = yDevice.Make;
					}
					else if (column.Equals(Resources.UIColumnModelHeaderText, StringComparison.OrdinalIgnoreCase)) {
						xComp = xDevice.Model;
						yComp = yDevice.Model;
					}
					else if (column.Equals(Resources.UIColumnSerialHeaderText, StringComparison.OrdinalIgnoreCase)) {
						xComp = xDevice.SerialNumber;
						yComp = yDevice.SerialNumber;
					}
					else if (column.Equals(Resources.UIColumnHostnameHeaderText, StringComparison.OrdinalIgnoreCase)) {
						xComp = xDevice.Hostname;
						yComp = yDevice.Hostname;
					}
					else if (column.Equals(Resources.UIColumnIPAddressHeaderText, StringComparison.OrdinalIgnoreCase)) {
						xComp = xDevice.IPAddress;
						yComp = yDevice.IPAddress;
					}

					// Ordinal comparison is case-sensitive and descending negates it: "A" against
					// "B" gives a negative value ascending and a positive one descending.
					if (SortColumns[column] == SortOrder.Ascending) {
						result = string.CompareOrdinal(xComp, yComp);
					}
					else {
						result = -1 * string.CompareOrdinal(xComp, yComp);
					}

					if (result != 0) {
						break;
					}
				}

				return result;
			}
			catch (Exception) {
				return 0;
			}
		}
	}
}
