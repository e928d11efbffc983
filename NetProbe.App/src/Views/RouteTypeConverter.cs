/*
 * Two one-way converters turn route enums into Chinese display labels: RouteTypeConverter handles
 * RouteType and RouteProtocolConverter handles RouteProtocol. An enum value with no label falls
 * back to its ToString name. A value of any other type, including null, yields an empty string.
 * Both expose a shared Instance, and ConvertBack throws.
 */
using System.Windows.Data;
using NetProbe.Core.Models;

namespace NetProbe.App.Views;

public class RouteTypeConverter : IValueConverter
{
    public static readonly RouteTypeConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value is RouteType rt ? rt switch
        {
            RouteType.Direct => "直连",
            RouteType.Indirect => "间接",
            _ => value.ToString() ?? ""
        } : "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

public class RouteProtocolConverter : IValueConverter
{
    public static readonly RouteProtocolConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value is RouteProtocol rp ? rp switch
        {
            RouteProtocol.Local => "本地",
            RouteProtocol.Dhcp => "DHCP",
            RouteProtocol.Static => "静态",
            RouteProtocol.Netmgmt => "网管",
            RouteProtocol.Other => "其他",
            _ => value.ToString() ?? ""
        } : "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
