/*
 * Picks a brush for a WsDirection value: Sent gets one brush, and every other value, including
 * null or any non-WsDirection object, gets the other. A new brush is built on each call, and
 * ConvertBack throws.
 */
using System.Windows.Data;
using System.Windows.Media;
using NetProbe.Core.Models;

namespace NetProbe.App.Views;

public class WsDirectionToBrushConverter : IValueConverter
{
    public static readonly WsDirectionToBrushConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is WsDirection.Sent
            ? new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50))   // 出站：红
            : new SolidColorBrush(Color.FromRgb(0x66, 0xBB, 0x6A));  // 入站：绿

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
