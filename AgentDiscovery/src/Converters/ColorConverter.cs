/*
 * Turns a color name bound from a string into an opaque WPF SolidColorBrush by resolving it
 * through System.Drawing's named colors and copying only the red, green and blue channels. It
 * converts one way only.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Converters
{
    [ValueConversion(typeof(string), typeof(SolidColorBrush))]
    public class ColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The check is exact, so a binding whose target type is SolidColorBrush or another
            // Brush subclass throws here.
            if (targetType != typeof(Brush))
                throw new InvalidOperationException("The target must be a Brush");


            String color = (String)value;
            SolidColorBrush brush = null;

            Logger.Log("[ColorConverter](Convert) from {0}", color);

            // A null or empty name returns a null brush instead of a color.
            if (!String.IsNullOrEmpty(color))
            {
                try
                {
                    var tempColor = System.Drawing.Color.FromName(color);
                    Logger.Log("[ColorConverter](Convert) Got drawing color {0}", tempColor.ToString());
                    // Alpha is dropped because FromRgb always makes an opaque color; an unknown
                    // name gives zero channels and therefore a black brush.
                    brush = new SolidColorBrush(Color.FromRgb(tempColor.R, tempColor.G, tempColor.B));

                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "[ColorConverter](Convert) Has exception when converting {0} to color", color);
                    brush = new SolidColorBrush(System.Windows.Media.Colors.Black);
                }
            }

            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
