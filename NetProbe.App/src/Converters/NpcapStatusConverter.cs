/*
 * WPF value converters that turn an Npcap-installed flag into display text, one for the status
 * line and one for the install button. Only a boxed true counts as installed; false, null or any
 * other value gives the not-installed text.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NetProbe.App.Converters;

public class BoolToNpcapTextConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture) =>
        value is true ? "Npcap 已安装" : "Npcap 未安装 — 抓包功能不可用";

    /// <summary>
    /// One-way only: ConvertBack always throws NotSupportedException, so these converters can't
    /// serve a TwoWay binding.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public class BoolToInstallLabelConverter : IValueConverter
{
    public static readonly BoolToInstallLabelConverter Instance = new();
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture) =>
        value is true ? "重新安装" : "安装 Npcap";

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
