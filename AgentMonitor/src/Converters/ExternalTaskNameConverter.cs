/*
 * One-way WPF converter that replaces known task names starting with "External" (in any letter
 * case) with localized labels from Strings. Names it does not recognise are returned unchanged, as
 * are null and empty strings.
 */
using System;

using System.Globalization;
using System.Windows;
using System.Windows.Data;


using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Resources;


namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Converters
{
	[ValueConversion(typeof(string), typeof(string))]
	public class ExternalTaskNameConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only string targets are accepted; any other target type throws.
			if (targetType != typeof(string))
			{
				throw new InvalidOperationException("The target must be a string");
			}
			// A non-string value fails this cast, and null passes through as null.
			string s = (string)value;
			if (!String.IsNullOrEmpty(s) && s.StartsWith("External", StringComparison.OrdinalIgnoreCase))
			{
				// The match trims and lower-cases the name, so "ExternalUsage " maps to the usage
				// label. The prefix check above runs on the untrimmed text, so " ExternalUsage"
				// with a leading space is returned as is.
				switch (s.Trim().ToLowerInvariant())
				{
					case "externalconfigurationpolling":
						s = Strings.UILabelConfigPollingText;
                        break;
                    case "externaldiscovery":
                        s = Strings.UILabelDiscoveryText;
                        break;
                    case "externalstatus":
                        s = Strings.UILabelStatusText;
                        break;
                    case "externalsupplies":
                        s = Strings.UILabelSuppliesText;
                        break;
                    case "externalusage":
                        s = Strings.UILabelUsageText;
                        break;
					case "externalhealthreport":
						s = Strings.UILabelHealthReportText;
						break;
					case "externalofflineposting":
						s = Strings.UILabelOfflinePostingText;
						break;
					case "externalremotedevicewalk":
						s = Strings.UILabelRemoteDeviceWalkText;
						break;
					case "externalremotelogtransfer":
						s = Strings.UILabelRemoteLogTransferText;
						break;
					case "externalremotediagnosticscontrol":
						s = Strings.UILabelRemoteDiagnosticsControlText;
						break;
					case "externalremoteuninstall":
						s = Strings.UILabelRemoteUninstallText;
						break;
                    default:
                        // not valid mapping key, return as is
                        break;
                }
			}

			return s;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// One-way only: converting back always throws.
			throw new NotSupportedException();
		}
	}
}
