/*
 * Maps DeviceType values to short display labels for data binding and parses edited text back into
 * a DeviceType, falling back to UNKNOWN when the text names no member.
 */
using mt1_library;
using System;
using System.Globalization;
using System.Windows.Data;

namespace mt1_updater.Converters
{
    public static class DeviceTypeExtensions
    {
        public static string GetUIString(this DeviceType type)
        {
            switch (type)
            {
                case DeviceType.MT1:
                    return "MT1";
                case DeviceType.TED2:
                    return "TED2";
                case DeviceType.UNKNOWN:
                    // UNKNOWN is shown as an underscore; values outside the three listed members
                    // get an empty label.
                    return "_";
                default:
                    return "";
            }
        }
    }

    public class DeviceTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any non-DeviceType value yields the literal text "UNKNOWN" rather than the
            // "_" label.
            if(!(value is DeviceType))
            {
                return "UNKNOWN";
            }
            return ((DeviceType)value).GetUIString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Matching is case-sensitive on member names, so "MT1" and "TED2" round-trip while
            // "_", "mt1" or null give UNKNOWN; the cast throws for non-string values.
            return Enum.TryParse((string)value, out DeviceType type) ? type : DeviceType.UNKNOWN;
        }
    }
}
