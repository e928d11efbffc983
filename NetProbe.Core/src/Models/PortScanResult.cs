namespace NetProbe.Core.Models;

/// <summary>Represents the result of scanning a single port on a target.</summary>
public record PortScanResult
{
    /// <summary>
    /// Strings default to empty rather than null, so unset fields compare and print without null
    /// checks.
    /// </summary>
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public PortStatus Status { get; init; }
    public string ServiceName { get; init; } = "";
    public string Banner { get; init; } = "";
    public double ResponseMs { get; init; }
    public DateTime ScannedAt { get; init; }
    public ScanMethod Method { get; init; }
}
