/*
 * Converts a System.Drawing Icon into a WPF BitmapSource for image binding, built from the icon's
 * native handle; ConvertBack returns null.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Drawing;
namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Converters
{
	[ValueConversion(typeof(Icon), typeof(BitmapSource))]
	public class IconConverter: IValueConverter
	{
		public object Convert(object inputValue, Type targetType,
							  object parameter, System.Globalization.CultureInfo culture)
		{
			// The direct cast throws on non-Icon input, and Int32Rect.Empty takes the whole icon
			// at its own size.
			return Imaging.CreateBitmapSourceFromHIcon(((Icon)inputValue).Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
		}

		public object ConvertBack(object inputValue, Type targetType,
								  object parameter, System.Globalization.CultureInfo culture)
		{
			// ignore this
			return null;
		}
	}
}
