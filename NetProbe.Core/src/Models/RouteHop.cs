namespace NetProbe.Core.Models;

/// <summary>Represents a single hop in a network route trace (MTR).</summary>
public record RouteHop
{
    public int Hop { get; init; }
    public string Address { get; init; } = "";
    public string Hostname { get; init; } = "";
    public string Geo { get; init; } = "";
    public int SentCount { get; init; }
    public int RecvCount { get; init; }
    /// <summary>
    /// Zero when nothing was sent; e.g. 10 sent and 7 received gives 30 percent loss.
    /// </summary>
    public double LossPercent => SentCount > 0 ? (SentCount - RecvCount) * 100.0 / SentCount : 0;
    /// <summary>
    /// Timings default to -1, so an unset value differs from a real 0 ms.
    /// </summary>
    public double LastMs { get; init; } = -1;
    public double AvgMs { get; init; } = -1;
    public double BestMs { get; init; } = -1;
    public double WorstMs { get; init; } = -1;
    public double StdDev { get; init; } = -1;
    public double Jitter { get; init; } = -1;
    public bool IsTarget { get; init; }
    public IReadOnlyList<double> RecentLatencies { get; init; } = Array.Empty<double>();
}
