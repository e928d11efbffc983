using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using NetProbe.Core.Models;
using NetProbe.Core.Services;

namespace NetProbe.Capture.Network;

/// <summary>
/// Lists TCP and UDP endpoints for IPv4 and IPv6 from the system tables, along with the owning
/// process.
/// </summary>
public class ConnectionTracker : IConnectionTracker
{
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;
    private const int UdpTableOwnerPid = 1;
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// Indexed by the table's TCP state value. Entry 0 is also used for any value past the end.
    /// </summary>
    private static readonly string[] TcpStates =
    [
        "未知", "已关闭", "监听中", "同步已发送", "同步已接收", "已建立", "终止等待1", "终止等待2",
        "等待关闭", "正在关闭", "最后确认", "等待超时", "删除中"
    ];

    private readonly IProcessInfoService _processInfo;
    private readonly IIpGeoService _ipGeo;
    private readonly HostnameCache _hostnames = new();

    public ConnectionTracker(IProcessInfoService processInfo, IIpGeoService ipGeo)
    {
        _processInfo = processInfo;
        _ipGeo = ipGeo;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, int reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int GetExtendedUdpTable(IntPtr table, ref int size, bool order, int af, int tableClass, int reserved);

    public string GetCachedHostname(string ip) => _hostnames.Get(ip);

    public IReadOnlyList<ConnectionEntry> GetConnections()
    {
        // Per-call cache, so each process path is looked up once per snapshot. Forty connections
        // from one process cost a single query.
        var paths = new Dictionary<int, string?>();
        var list = new List<ConnectionEntry>();
        // Output order is IPv4 then IPv6, and within each, TCP then UDP.
        foreach (var af in new[] { AfInet, AfInet6 })
        {
            var v6 = af == AfInet6;
            // MIB_TCPROW_OWNER_PID: state, localAddr, localPort, remoteAddr, remotePort, pid (24 bytes);
            // MIB_TCP6ROW_OWNER_PID: localAddr[16], scope, localPort, remoteAddr[16], scope, remotePort, state, pid (56 bytes).
            var tcp = ReadTable(true, af);
            var rowSize = v6 ? 56 : 24;
            for (var i = 0; i < Count(tcp); i++)
            {
                // Rows follow the 4-byte count. For example, IPv4 TCP row 2 starts at 4 + 2 * 24 =
                // 52.
                var row = tcp.AsSpan(4 + i * rowSize, rowSize);
                var state = (int)U32(row, v6 ? 48 : 0);
                list.Add(Entry("TCP", (int)U32(row, v6 ? 52 : 20), paths,
                    Address(row, v6 ? 0 : 4, v6), Port(row, v6 ? 20 : 8),
                    Address(row, v6 ? 24 : 12, v6), Port(row, v6 ? 44 : 16),
                    state < TcpStates.Length ? TcpStates[state] : TcpStates[0]));
            }

            // MIB_UDPROW_OWNER_PID: localAddr, localPort, pid (12 bytes);
            // MIB_UDP6ROW_OWNER_PID: localAddr[16], scope, localPort, pid (28 bytes).
            var udp = ReadTable(false, af);
            rowSize = v6 ? 28 : 12;
            for (var i = 0; i < Count(udp); i++)
            {
                var row = udp.AsSpan(4 + i * rowSize, rowSize);
                // UDP rows have no remote end or state. "*" and port 0 mark them, and Entry skips
                // remote lookups for them.
                list.Add(Entry("UDP", (int)U32(row, v6 ? 24 : 8), paths,
                    Address(row, 0, v6), Port(row, v6 ? 20 : 4), "*", 0, ""));
            }
        }
        return list;
    }

    private ConnectionEntry Entry(string protocol, int pid, Dictionary<int, string?> paths,
        string localAddress, int localPort, string remoteAddress, int remotePort, string state)
    {
        if (!paths.TryGetValue(pid, out var path))
            paths[pid] = path = ProcessPath(pid);
        var remote = remoteAddress != "*" && IPAddress.TryParse(remoteAddress, out var ip)
                     && !ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.IPv6Any);
        return new ConnectionEntry
        {
            ProcessName = _processInfo.GetProcessName(pid),
            ProcessId = pid,
            ProcessPath = path,
            Protocol = protocol,
            LocalAddress = localAddress,
            LocalPort = localPort,
            RemoteAddress = remoteAddress,
            RemotePort = remotePort,
            RemoteHostname = remote ? _hostnames.Peek(remoteAddress) : "",
            RemoteGeo = remote ? _ipGeo.Lookup(remoteAddress) : "",
            State = state
        };
    }

    /// <summary>
    /// Returns null when the process has exited or cannot be inspected. Any other exception
    /// propagates.
    /// </summary>
    private static string? ProcessPath(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.MainModule?.FileName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The first call uses a null buffer and only reports the needed size. The loop retries until
    /// the table fits, because the table can grow between calls. Each attempt's buffer is freed.
    /// </summary>
    private static byte[] ReadTable(bool tcp, int af)
    {
        var size = 0;
        while (true)
        {
            var buffer = size > 0 ? Marshal.AllocHGlobal(size) : IntPtr.Zero;
            try
            {
                var result = tcp
                    ? GetExtendedTcpTable(buffer, ref size, true, af, TcpTableOwnerPidAll, 0)
                    : GetExtendedUdpTable(buffer, ref size, true, af, UdpTableOwnerPid, 0);
                if (result == ErrorInsufficientBuffer) continue;
                // Any other error throws and fails the whole snapshot.
                if (result != 0) throw new Win32Exception(result);
                var data = new byte[size];
                Marshal.Copy(buffer, data, 0, size);
                return data;
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>
    /// The first DWORD holds the row count. A table shorter than 4 bytes counts as empty.
    /// </summary>
    private static int Count(byte[] table) => table.Length < 4 ? 0 : (int)U32(table, 0);

    private static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);

    // Ports are stored in network byte order in the low 16 bits.
    private static int Port(ReadOnlySpan<byte> row, int offset) => BinaryPrimitives.ReadUInt16BigEndian(row[offset..]);

    /// <summary>
    /// Copies 16 address bytes for IPv6 or 4 for IPv4, in the network order they are stored in.
    /// </summary>
    private static string Address(ReadOnlySpan<byte> row, int offset, bool v6) =>
        new IPAddress(row.Slice(offset, v6 ? 16 : 4)).ToString();
}
