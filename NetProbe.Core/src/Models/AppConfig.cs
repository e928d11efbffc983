namespace NetProbe.Core.Models;

public class AppConfig
{
    public bool IsDarkTheme { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public bool WindowMaximized { get; set; }
    public string? IgnoredUpdateVersion { get; set; }
    public string? LastCaptureDeviceId { get; set; }
    public string QualityTarget { get; set; } = "";
    public int QualityIntervalSeconds { get; set; } = 1;
    public int QualityMaxHops { get; set; } = 30;
    public List<string> QualityCustomTargets { get; set; } = [];
}
