/*
 * One-way WPF converter that shows a DateTime or nullable DateTime, treated as UTC, as a full
 * local date and time string in the binding culture.
 */
using System;

using System.Security;
using System.Security.Permissions;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Converters
{
	[ValueConversion(typeof(DateTime), typeof(string))]
	[ValueConversion(typeof(DateTime?), typeof(string))]
	public class UtcToLocalDisplayConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (targetType == typeof(object))
			{
				return value;
			}

			if (targetType != typeof(string))
			{
				throw new InvalidOperationException("The target must be a string");
			}

			// A null value yields an empty string.
			string displayValue = "";

			if (value != null)
			{
				DateTime dt = (DateTime)value;
				// ToLocalTime treats Unspecified kind as UTC and leaves Local values unchanged;
				// "F" is the culture's full date with long time pattern.
				dt = dt.ToLocalTime();
				displayValue = dt.ToString("F", culture);
			}

			return displayValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
