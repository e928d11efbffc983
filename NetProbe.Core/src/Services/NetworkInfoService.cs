using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using NetProbe.Core.Models;

namespace NetProbe.Core.Services;

public class NetworkInfoService : INetworkInfoService
{
    private const string DisplayClassKey =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public bool IsNetworkAvailable => NetworkInterface.GetIsNetworkAvailable();

    public IReadOnlyList<NetworkAdapterInfo> GetAdapters() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => new NetworkAdapterInfo(n.Id, n.Name, n.OperationalStatus == OperationalStatus.Up))
            .ToList();

    public HostInfo GetHostInfo()
    {
        var active = FindActiveAdapter();
        var memoryGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0;
        return new HostInfo(
            Environment.MachineName,
            RuntimeInformation.OSDescription,
            Environment.UserName,
            active?.Name ?? "-",
            active is not null,
            OperatingSystem.IsWindows() ? ReadCpuName() : "-",
            $"{memoryGb:F1} GB",
            OperatingSystem.IsWindows() ? ReadGpuName() : "-",
            active?.Description ?? "",
            active is null ? "" : FormatLinkSpeed(active.Speed));
    }

    public NetworkInfo GetNetworkInfo(string? adapterId = null)
    {
        var nic = adapterId is null
            ? FindActiveAdapter()
            : NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == adapterId);
        if (nic is null) return new NetworkInfo("-", "-", "-", "-", "-", "-", "-");

        var props = nic.GetIPProperties();
        var unicast = props.UnicastAddresses.Select(u => u.Address).ToList();
        var mac = nic.GetPhysicalAddress().GetAddressBytes();
        return new NetworkInfo(
            FirstOrDash(unicast.Where(a => a.AddressFamily == AddressFamily.InterNetwork)),
            FirstOrDash(unicast.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).OrderBy(a => a.IsIPv6LinkLocal)),
            FirstOrDash(Gateways(props).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork)),
            mac.Length > 0 ? string.Join("-", mac.Select(b => b.ToString("X2"))) : "-",
            props.DnsAddresses.Count > 0 ? string.Join(", ", props.DnsAddresses) : "-",
            "-",
            nic.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
                    or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx => "以太网",
                NetworkInterfaceType.Wireless80211 => "无线局域网",
                NetworkInterfaceType.Tunnel => "隧道",
                NetworkInterfaceType.Ppp => "拨号连接",
                var type => type.ToString()
            });
    }

    /// <summary>The up, non-loopback adapter that has a default gateway.</summary>
    internal static NetworkInterface? FindActiveAdapter() =>
        NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
            n.OperationalStatus == OperationalStatus.Up &&
            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
            Gateways(n.GetIPProperties()).Any());

    private static IEnumerable<IPAddress> Gateways(IPInterfaceProperties props) =>
        props.GatewayAddresses.Select(g => g.Address)
            .Where(a => !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any));

    private static string FirstOrDash(IEnumerable<IPAddress> addresses) =>
        addresses.FirstOrDefault()?.ToString() ?? "-";

    private static string FormatLinkSpeed(long bitsPerSecond) => bitsPerSecond switch
    {
        >= 1_000_000_000 => $"{bitsPerSecond / 1e9:0.#} Gbps",
        > 0 => $"{bitsPerSecond / 1e6:0.#} Mbps",
        _ => "-"
    };

    [SupportedOSPlatform("windows")]
    private static string ReadCpuName()
    {
        var name = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
            "ProcessorNameString", null) as string;
        return string.IsNullOrWhiteSpace(name) ? "-" : name.Trim();
    }

    [SupportedOSPlatform("windows")]
    private static string ReadGpuName()
    {
        using var displayClass = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
        if (displayClass is null) return "-";
        var names = displayClass.GetSubKeyNames()
            .Where(n => n.All(char.IsAsciiDigit))
            .Select(n =>
            {
                using var key = displayClass.OpenSubKey(n);
                return key?.GetValue("DriverDesc") as string;
            })
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct()
            .ToList();
        return names.Count > 0 ? string.Join(" / ", names) : "-";
    }
}
