/*
 * One-way WPF converter that negates a boolean binding value and accepts only bool targets.
 */
using System;

using System.Globalization;
using System.Windows;
using System.Windows.Data;


namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Converters
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBooleanConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (targetType != typeof (bool))
			{
				throw new InvalidOperationException("The target must be a boolean");
			}

			// A value that is not a bool, including null, fails the unboxing cast and throws.
			return !(bool)value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
