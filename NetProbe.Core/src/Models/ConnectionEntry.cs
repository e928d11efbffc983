namespace NetProbe.Core.Models;

public record ConnectionEntry
{
    public string ProcessName { get; init; } = "";
    public int ProcessId { get; init; }
    public string? ProcessPath { get; init; }
    public string Protocol { get; init; } = "";
    public string LocalAddress { get; init; } = "";
    public int LocalPort { get; init; }
    public string RemoteAddress { get; init; } = "";
    public int RemotePort { get; init; }
    public string RemoteHostname { get; init; } = "";
    public string RemoteGeo { get; init; } = "";
    public string State { get; init; } = "";

    public string RemoteDisplay => RemoteAddress == "*"
        ? "*"
        : $"{(RemoteHostname.Length > 0 ? RemoteHostname : RemoteAddress)}:{RemotePort}";
}
