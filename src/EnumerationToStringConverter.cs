/*
 * Turns enum values into their names for WPF bindings and parses names back into the binding's
 * enum target type; any other input in either direction yields null.
 */
using System;
using System.Windows.Data;

namespace AuroraDeviceCommon.Converter
{
    public class EnumToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Enum e = value as Enum;
            if (e != null)
            {
                return e.ToString();
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = value as string;
            if (s != null && targetType.IsEnum)
            {
                // Enum.Parse is case-sensitive and throws on a name that the target enum does not
                // define.
                return Enum.Parse(targetType, s);
            }
            return null;
        }
    }
}
