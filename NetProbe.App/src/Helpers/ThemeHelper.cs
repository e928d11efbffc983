using SkiaSharp;

namespace NetProbe.App.Helpers;

/// <summary>Chart colours of the current theme; they match the brushes in Resources/Themes.</summary>
public static class ThemeHelper
{
    public static SKColor SuccessColor => App.IsDarkTheme ? SKColor.Parse("#4CC27A") : SKColor.Parse("#1E9E55");
    public static SKColor AccentColor => App.IsDarkTheme ? SKColor.Parse("#4DA3FF") : SKColor.Parse("#0A6CD6");
    public static SKColor ErrorColor => App.IsDarkTheme ? SKColor.Parse("#FF6B6B") : SKColor.Parse("#D83B3B");
    public static SKColor AxisLabelColor => App.IsDarkTheme ? SKColor.Parse("#A0A4AB") : SKColor.Parse("#6B7078");
    public static SKColor AxisSeparatorColor => App.IsDarkTheme ? SKColor.Parse("#33373D") : SKColor.Parse("#E3E5E8");
}
