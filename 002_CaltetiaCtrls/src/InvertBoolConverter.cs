/*
 * Inverts a boolean for WPF bindings in both directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CaltetiaCtrls
{
    public class InvertBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            bool boolValue = false;
            char isBool = '\0';
            if (value is bool)
            {
                boolValue = (bool)value;
                isBool = '\x01';
            }
            // isBool is 1 only for a bool input, so the result is false only when value is bool
            // true; null or any non-bool value gives true, in Convert and ConvertBack alike.
            return ((isBool & (boolValue ? 1 : 0)) == 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            bool boolValue = false;
            char isBool = '\0';
            if (value is bool)
            {
                boolValue = (bool)value;
                isBool = '\x01';
            }
            return ((isBool & (boolValue ? 1 : 0)) == 0);
        }
    }
}
