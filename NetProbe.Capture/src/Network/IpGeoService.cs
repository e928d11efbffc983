using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NetProbe.Capture.Network;

public class IpGeoService : IIpGeoService
{
    private const int HeaderLength = 256;
    private const int VectorCols = 256;
    private const int VectorEntrySize = 8;

    private readonly byte[]? _v4;
    private readonly byte[]? _v6;

    public bool IsAvailable => _v4 != null || _v6 != null;

    public IpGeoService(string? folder = null)
    {
        folder ??= AppContext.BaseDirectory;
        _v4 = Load(Path.Combine(folder, "ip2region.xdb"), 4);
        _v6 = Load(Path.Combine(folder, "ip2region_v6.xdb"), 16);
    }

    // Header: version(2) policy(2) time(4) startIndex(4) endIndex(4); structure 3 adds ipVersion(2) at offset 16.
    private static byte[]? Load(string path, int ipBytes)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var data = File.ReadAllBytes(path);
            if (data.Length < HeaderLength + VectorCols * VectorCols * VectorEntrySize) return null;
            var version = BinaryPrimitives.ReadUInt16LittleEndian(data);
            var fileIpBytes = version >= 3 && BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(16)) == 6 ? 16 : 4;
            return fileIpBytes == ipBytes ? data : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public string Lookup(string ip)
    {
        if (!IPAddress.TryParse(ip, out var address)) return "";
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        var data = address.AddressFamily == AddressFamily.InterNetwork ? _v4 : _v6;
        if (data == null) return "";

        var region = Search(data, address.GetAddressBytes());
        var parts = region.Split('|').Where(p => p.Length > 0 && p != "0").Distinct();
        return string.Join(" ", parts);
    }

    // Segment entry: startIp, endIp, dataLen(2), dataPtr(4); IPv4 ips are little-endian uint32, IPv6 ips big-endian bytes.
    private static string Search(byte[] data, byte[] ip)
    {
        var ipLen = ip.Length;
        var entrySize = ipLen * 2 + 6;
        var vector = HeaderLength + ip[0] * VectorCols * VectorEntrySize + ip[1] * VectorEntrySize;
        var sPtr = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(vector));
        var ePtr = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(vector + 4));
        if (sPtr == 0 || ePtr <= sPtr) return "";

        int low = 0, high = (int)((ePtr - sPtr) / entrySize) - 1;
        while (low <= high)
        {
            var mid = (low + high) >> 1;
            var p = (int)sPtr + mid * entrySize;
            if (p + entrySize > data.Length) return "";
            var entry = data.AsSpan(p, entrySize);
            if (Compare(ip, entry[..ipLen]) < 0)
                high = mid - 1;
            else if (Compare(ip, entry.Slice(ipLen, ipLen)) > 0)
                low = mid + 1;
            else
            {
                var len = BinaryPrimitives.ReadUInt16LittleEndian(entry[(ipLen * 2)..]);
                var ptr = BinaryPrimitives.ReadUInt32LittleEndian(entry[(ipLen * 2 + 2)..]);
                return len == 0 || ptr + len > data.Length ? "" : Encoding.UTF8.GetString(data, (int)ptr, len);
            }
        }
        return "";
    }

    private static int Compare(byte[] ip, ReadOnlySpan<byte> stored) => ip.Length == 4
        ? BinaryPrimitives.ReadUInt32BigEndian(ip).CompareTo(BinaryPrimitives.ReadUInt32LittleEndian(stored))
        : ip.AsSpan().SequenceCompareTo(stored);
}
