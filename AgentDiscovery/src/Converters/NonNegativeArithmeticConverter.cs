/*
 * Clamps the base arithmetic result at zero and unboxes it as a double, so a base result of -5.0
 * comes back as 0.0 while null stays null.
 */
using System;
using System.Linq;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Converters
{
    public class NonNegativeArithmeticConverter : ArithmeticConverter
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var result = base.Convert(value, targetType, parameter, culture);
            if (result != null)
                return Math.Max(0, (double)result);
            return null;
        }
    }
}
