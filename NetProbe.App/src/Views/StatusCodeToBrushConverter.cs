/*
 * Colors an HTTP status code by its class: 2xx, 3xx, 4xx, and 500 or higher each get their own
 * brush. Anything below 200, including input that is not an int and is read as 0, gets the
 * fallback brush. It has no static Instance, so it must be instantiated where it is used.
 */
using System.Windows.Data;
using System.Windows.Media;

namespace NetProbe.App.Views;

public class StatusCodeToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var code = value is int i ? i : 0;
        return code switch
        {
            >= 200 and < 300 => new SolidColorBrush(Color.FromRgb(0x66, 0xBB, 0x6A)),
            >= 300 and < 400 => new SolidColorBrush(Color.FromRgb(0xFF, 0xA7, 0x26)),
            >= 400 and < 500 => new SolidColorBrush(Color.FromRgb(0xE0, 0x80, 0x40)),
            >= 500            => new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50)),
            _                 => new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0xA0)),
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
