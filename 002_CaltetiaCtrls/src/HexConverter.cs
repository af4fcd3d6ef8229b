using System;
using System.Globalization;
using System.Windows.Data;

namespace CaltetiaCtrls
{
    public class HexConverter : IValueConverter
    {
        public object Convert(object value, Type type, object parameter, CultureInfo culture)
        {
            // Always eight uppercase digits, zero-padded: 255 gives "000000FF". A window handle
            // (nint is not IConvertible) is taken by its low 32 bits.
            return string.Format("{0:X8}", System.Convert.ToUInt32(value is nint h ? (uint)h : value));
        }

        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture)
        {
            // Unparseable text yields 0; "FFFFFFFF" parses to -1, because the hex digits fill the
            // int's bits.
            return int.TryParse((string)value
                , NumberStyles.AllowHexSpecifier, null, out int result)
                ? result : 0;
        }
    }
}
