using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using NetProbe.Capture.Network;
using NetProbe.Capture.Quality;
using NetProbe.Core.Models;

namespace NetProbe.Tests;

public class NetworkTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("netprobe-geo").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Structure 2 IPv4 xdb: header, vector index, region data, one segment 1.2.3.0-1.2.3.255.
    private void WriteTinyXdb()
    {
        // The header is 256 bytes and the vector index has 256×256 entries of 8 bytes, so region
        // data starts at 256 + 524288 = 524544.
        const int vectorStart = 256, dataStart = 256 + 256 * 256 * 8;
        var region = Encoding.UTF8.GetBytes("中国|0|广东省|深圳市|电信");
        var segStart = dataStart + region.Length;
        // A segment entry is 14 bytes: start IP (4), end IP (4), region length (2) and region
        // pointer (4).
        var file = new byte[segStart + 14];
        BinaryPrimitives.WriteUInt16LittleEndian(file, 2);
        // Bytes 8 and 12 point at the first and last segment entries. With one segment, both point
        // at segStart.
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(8), (uint)segStart);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(12), (uint)segStart);
        // The vector entry for the first two octets 1.2 sits at (1×256+2)×8 past the vector start.
        // It bounds the segments for 1.2.x.x.
        var vector = vectorStart + (1 * 256 + 2) * 8;
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(vector), (uint)segStart);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(vector + 4), (uint)segStart + 14);
        region.CopyTo(file, dataStart);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(segStart), 0x01020300);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(segStart + 4), 0x010203FF);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(segStart + 8), (ushort)region.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(segStart + 10), (uint)dataStart);
        File.WriteAllBytes(Path.Combine(_dir, "ip2region.xdb"), file);
    }

    [Fact]
    public void IpGeoService_FindsRegionInXdb_AndMissesOutsideSegments()
    {
        WriteTinyXdb();
        var geo = new IpGeoService(_dir);

        Assert.True(geo.IsAvailable);
        Assert.Equal("中国 广东省 深圳市 电信", geo.Lookup("1.2.3.77"));
        Assert.Equal("", geo.Lookup("1.2.4.1"));
        Assert.Equal("", geo.Lookup("8.8.8.8"));
        Assert.Equal("", geo.Lookup("2001:db8::1"));
        Assert.Equal("", geo.Lookup("not-an-ip"));
    }

    [Fact]
    public void IpGeoService_WithoutFiles_IsUnavailable()
    {
        var geo = new IpGeoService(_dir);

        Assert.False(geo.IsAvailable);
        Assert.Equal("", geo.Lookup("1.2.3.77"));
    }

    [Fact]
    public void MtrEngine_ToLoopback_CountsGrowAndResetClears()
    {
        // BlockingCollection lets the test wait for each round with a timeout.
        var rounds = new BlockingCollection<IReadOnlyList<RouteHop>>();
        var mtr = new MtrEngine(new IpGeoService(_dir));
        mtr.RoundCompleted += (_, hops) => rounds.Add(hops);
        mtr.Start("127.0.0.1", TimeSpan.FromMilliseconds(150), 5);
        try
        {
            IReadOnlyList<RouteHop> Next() =>
                rounds.TryTake(out var hops, TimeSpan.FromSeconds(10)) ? hops : throw new TimeoutException();

            var first = Next();
            // The third round is the one checked, so the counts have had time to grow past the
            // first round.
            Next();
            var third = Next();
            // Loopback answers directly, so the route is a single hop that is the target.
            var hop = Assert.Single(third);
            Assert.True(hop.IsTarget);
            Assert.Equal("127.0.0.1", hop.Address);
            Assert.Equal(1, hop.Hop);
            Assert.True(hop.SentCount > first[0].SentCount);
            Assert.Equal(hop.SentCount, hop.RecvCount);
            Assert.Equal(hop.SentCount, hop.RecentLatencies.Count);
            Assert.True(hop.AvgMs >= 0 && hop.BestMs <= hop.AvgMs && hop.AvgMs <= hop.WorstMs);

            mtr.Reset();
            var afterReset = Next();
            // A round already in flight when Reset runs may still carry old counts. Up to three
            // more rounds are read until one starts again from 1.
            for (var i = 0; i < 3 && afterReset[0].SentCount > 1; i++) afterReset = Next();
            Assert.Equal(1, afterReset[0].SentCount);
            Assert.Single(afterReset[0].RecentLatencies);
        }
        finally
        {
            mtr.Stop();
        }
    }
}
