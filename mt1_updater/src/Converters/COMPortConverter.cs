/*
 * Turns a bound port name into display text, substituting the no_device_found resource string when
 * the value is null, not a string, or empty.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using mt1_updater.Properties;

namespace mt1_updater.Converters
{
    public class COMPortConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-string value, such as a number, falls back to the placeholder, just as null
            // or an empty string does.
            if (value != null && value is string && (value as string).Length > 0)
            {
                return value as string;
            }
            return Resources.no_device_found;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns the text unchanged, so a displayed placeholder comes back as that text
            // rather than empty; non-string values become null.
            return value as string;
        }
    }
}
