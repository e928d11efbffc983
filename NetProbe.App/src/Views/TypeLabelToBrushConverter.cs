/*
 * Maps a content-type label such as json, html, js or css to a brush with a fixed colour. Any
 * other string, null or non-string value gets the default brush. A new SolidColorBrush is created
 * on every call.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace NetProbe.App.Views;

public class TypeLabelToBrushConverter : IValueConverter
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "JSON" or "image" falls through to the default
    /// brush.
    /// </summary>
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture) =>
        (value as string) switch
        {
            "json" => new SolidColorBrush(Color.FromRgb(0x66, 0xBB, 0x6A)),
            "html" => new SolidColorBrush(Color.FromRgb(0xE0, 0x80, 0x40)),
            "js" => new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x4F)),
            "css" => new SolidColorBrush(Color.FromRgb(0x42, 0xA5, 0xF5)),
            "img" => new SolidColorBrush(Color.FromRgb(0xB0, 0x7C, 0xD8)),
            "font" => new SolidColorBrush(Color.FromRgb(0x90, 0x90, 0xA0)),
            "xml" => new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7)),
            "ws" => new SolidColorBrush(Color.FromRgb(0xFF, 0xA7, 0x26)),
            _ => new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0xA0)),
        };

    /// <summary>
    /// One-way only: ConvertBack always throws, so the binding can't be TwoWay.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) =>
        throw new System.NotSupportedException();
}
