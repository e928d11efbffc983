/*
 * Scales a bytes-per-second rate to B/s, KB/s or MB/s in steps of 1024 and renders it with one
 * decimal place, so 1536 becomes "1.5 KB/s".
 */
namespace NetProbe.Core.Helpers;

public static class UnitConverter
{
    /// <summary>バイト/秒を適切な単位文字列に変換する。</summary>
    public static (double Value, string Unit) FormatSpeed(double bytesPerSecond) =>
        bytesPerSecond switch
        {
            >= 1_048_576 => (bytesPerSecond / 1_048_576, "MB/s"),
            >= 1024      => (bytesPerSecond / 1024,      "KB/s"),
            _            => (bytesPerSecond,              "B/s")
        };

    /// <summary>バイト/秒を短い文字列に変換する。</summary>
    public static string FormatSpeedString(double bytesPerSecond)
    {
        var (value, unit) = FormatSpeed(bytesPerSecond);
        return $"{value:F1} {unit}";
    }
}
