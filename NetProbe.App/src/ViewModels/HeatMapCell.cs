/*
 * One heat-map cell: a fixed IP and label plus mutable status, selection, scanned host and
 * latency.
 */
using NetProbe.Core.Models;

namespace NetProbe.App.ViewModels;

public class HeatMapCell
{
    public string IpAddress { get; }
    public string Label { get; }
    public CellStatus Status { get; set; }
    public bool IsSelected { get; set; }
    public ScannedHost? Host { get; set; }
    /// <summary>
    /// -1 means no latency measured yet.
    /// </summary>
    public double LatencyMs { get; set; } = -1;
    public string Hostname { get; set; } = "";

    public HeatMapCell(string ip, string label)
    {
        IpAddress = ip;
        Label = label;
    }
}
