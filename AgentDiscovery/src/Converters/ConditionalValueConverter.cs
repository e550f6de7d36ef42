/*
 * Maps a boolean binding source to one of two configured values and, where needed, coerces that
 * value to the binding's target type through the target type's converter.
 */
using System;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.ComponentModel;

    [ValueConversion(typeof(bool), typeof(Object))]
    public class ConditionalValueConverter : IValueConverter
    {
        public object ValueWhenTrue { private get; set; }
        public object ValueWhenFlase { private get; set; }

        public object Convert(
            object condition, Type targetType,
            object parameter, CultureInfo culture)
        {
            if (condition is bool)
            {
                var output = (bool)condition ? ValueWhenTrue : ValueWhenFlase;
                // Null values and values already of the target type pass straight through.
                if (output == null || targetType.IsInstanceOfType(output))
                    return output;
                else
                {
                    try
                    {
                        var converter = TypeDescriptor.GetConverter(targetType);
                        // Prefers a direct conversion from the value's own type and otherwise
                        // converts its string form, so a value set as text in markup can still
                        // reach a non-string property.
                        return converter.CanConvertFrom(output.GetType()) ?
                            converter.ConvertFrom(output) :
                            converter.ConvertFromString(System.Convert.ToString(output));
                    }
                    catch { }
                }
            }
            // Non-boolean input, or a conversion failure swallowed above, yields null.
            return null;
        }

        public object ConvertBack( object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

}
