/*
 * Maps a loss percentage to a brush in four bands: above 10, above 3, above 0, and everything
 * else. So 3.0 lands in the above-0 band and 10.0 in the above-3 band. Input that is not a double
 * counts as 0, and each call builds a new brush.
 */
using System.Windows.Data;
using System.Windows.Media;

namespace NetProbe.App.Views;

public class LossPercentToBrushConverter : IValueConverter
{
    public static readonly LossPercentToBrushConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var pct = value is double d ? d : 0.0;
        return pct switch
        {
            > 10 => new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50)),  // 红
            > 3  => new SolidColorBrush(Color.FromRgb(0xFF, 0xA7, 0x26)),  // 橙
            > 0  => new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x4F)),  // 黄
            _    => new SolidColorBrush(Color.FromRgb(0x66, 0xBB, 0x6A)),  // 绿
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
