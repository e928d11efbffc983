namespace NetProbe.Core.Models;

/// <summary>Represents discovered local network configuration.</summary>
public record NetworkInfo(
    string IPv4Address,
    string IPv6Address,
    string Gateway,
    string MacAddress,
    string DnsServer,
    string ExternalIp,
    string NetworkType);
