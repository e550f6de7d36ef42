/*
 * One-way WPF converter that turns a System.Drawing Icon into a BitmapSource for image bindings,
 * using the icon's native handle.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Drawing;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Converters
{
	[ValueConversion(typeof(Icon), typeof(BitmapSource))]
	public class IconConverter : IValueConverter
	{
		public object Convert(object inputValue, Type targetType, object parameter, CultureInfo culture)
		{
			// An empty Int32Rect takes the whole icon, and empty size options keep its native
			// size.
			return Imaging.CreateBitmapSourceFromHIcon(((Icon)inputValue).Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
		}

		public object ConvertBack(object inputValue, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}
	}
}
