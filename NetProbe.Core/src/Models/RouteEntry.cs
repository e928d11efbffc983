namespace NetProbe.Core.Models;

/// <summary>Represents a single entry in the system routing table.</summary>
public record RouteEntry
{
    public string Destination { get; init; } = "";
    /// <summary>
    /// Read together with Destination as a network prefix; IsIPv6 tells which address family both
    /// use.
    /// </summary>
    public int PrefixLength { get; init; }
    public string Gateway { get; init; } = "";
    public string InterfaceIp { get; init; } = "";
    public int InterfaceIndex { get; init; }
    public string InterfaceName { get; init; } = "";
    public int Metric { get; init; }
    public RouteType Type { get; init; }
    public RouteProtocol Protocol { get; init; }
    public bool IsIPv6 { get; init; }
}
