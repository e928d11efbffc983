using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace NetProbe.Capture.Scanner;

internal static class ScanSupport
{
    private static readonly Dictionary<int, string> WellKnownPorts = new()
    {
        [20] = "FTP-Data", [21] = "FTP", [22] = "SSH", [23] = "Telnet", [25] = "SMTP", [53] = "DNS",
        [67] = "DHCP", [69] = "TFTP", [80] = "HTTP", [110] = "POP3", [123] = "NTP", [135] = "RPC",
        [137] = "NetBIOS-NS", [139] = "NetBIOS", [143] = "IMAP", [161] = "SNMP", [389] = "LDAP",
        [443] = "HTTPS", [445] = "SMB", [465] = "SMTPS", [587] = "SMTP", [993] = "IMAPS", [995] = "POP3S",
        [1433] = "MSSQL", [1521] = "Oracle", [1723] = "PPTP", [3306] = "MySQL", [3389] = "RDP",
        [5432] = "PostgreSQL", [5900] = "VNC", [6379] = "Redis", [8080] = "HTTP-Alt", [8443] = "HTTPS-Alt",
        [9200] = "Elasticsearch", [27017] = "MongoDB"
    };

    public static string ServiceName(int port) => WellKnownPorts.GetValueOrDefault(port, "");

    public static async Task<IPAddress> ResolveAsync(string host, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var ip)) return ip;
        var all = await System.Net.Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct);
        return all.Length > 0 ? all[0] : throw new InvalidOperationException($"无法解析主机 {host}");
    }

    /// <summary>Windows ARP 查询，失败时返回 null。</summary>
    public static byte[]? SendArp(IPAddress ip)
    {
        var mac = new byte[6];
        var len = (uint)mac.Length;
        var dest = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
        return NativeSendArp(dest, 0, mac, ref len) == 0 && len == 6 ? mac : null;
    }

    [DllImport("iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
    private static extern int NativeSendArp(uint destIp, uint srcIp, byte[] macAddr, ref uint physAddrLen);
}
