using System.Net;
using System.Net.Sockets;
using System.Text;
using NetProbe.Core.Models;
using NetProbe.Core.Services;

namespace NetProbe.Tests;

public class CoreServiceTests
{
    [Fact]
    public void Config_RoundTripsThroughFile_KeepingNaNWindowPosition()
    {
        // The directory does not exist yet, so Save has to create it.
        var dir = Path.Combine(Path.GetTempPath(), $"netprobe-{Guid.NewGuid():N}");
        var path = Path.Combine(dir, "config.json");
        try
        {
            var first = new AppConfigService(path);
            first.Config.IsDarkTheme = true;
            first.Config.WindowWidth = 900;
            first.Config.QualityCustomTargets.Add("example.org");
            first.Save();

            var loaded = new AppConfigService(path).Config;
            Assert.True(loaded.IsDarkTheme);
            Assert.Equal(900, loaded.WindowWidth);
            // The window position was never set. JSON has no NaN literal, so NaN has to survive
            // the round trip some other way.
            Assert.True(double.IsNaN(loaded.WindowLeft) && double.IsNaN(loaded.WindowTop));
            Assert.Equal(["example.org"], loaded.QualityCustomTargets);

            // A corrupt file falls back to the defaults instead of throwing.
            File.WriteAllText(path, "{ broken");
            Assert.False(new AppConfigService(path).Config.IsDarkTheme);
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Theory]
    [InlineData("1.3.0", true)]
    [InlineData("v1.2", false)]
    [InlineData("1.1.9", false)]
    public async Task Update_ReportsOnlyANewerVersion(string latest, bool isNewer)
    {
        using var server = new LocalServer(
            $$"""{"version":"{{latest}}","title":"新版本","detail":"修复","url":"http://127.0.0.1/setup.exe"}""");

        var info = await new UpdateService(server.Url).CheckAsync("1.2.0").WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(isNewer ? latest : null, info?.Version);
    }

    [Fact]
    public async Task Update_UnreachableManifest_GivesNull()
    {
        // FreePort returns a port that was just released, so nothing is listening there and the
        // request fails.
        var info = await new UpdateService($"http://127.0.0.1:{FreePort()}/").CheckAsync("1.0.0")
            .WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(info);
    }

    [Theory]
    [InlineData(" 203.0.113.7\n", "203.0.113.7")]
    [InlineData("<html>busy</html>", "-")]
    public async Task ExternalIp_GivesTrimmedAddressOrDash(string body, string expected)
    {
        using var server = new LocalServer(body);
        Assert.Equal(expected, await new ExternalIpService(server.Url).GetExternalIpAsync().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task ExternalIp_Unreachable_GivesDash()
    {
        var ip = await new ExternalIpService($"http://127.0.0.1:{FreePort()}/").GetExternalIpAsync()
            .WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("-", ip);
    }

    [Fact]
    public async Task SpeedMonitor_SamplesLoopbackTraffic()
    {
        using var monitor = new SpeedMonitorService();
        var busy = new TaskCompletionSource<SpeedDataPoint>(TaskCreationOptions.RunContinuationsAsynchronously);
        monitor.SpeedUpdated += (_, p) =>
        {
            // Both directions must exceed 100000 B/s, because loopback traffic counts as both sent
            // and received on "lo".
            if (p.UploadBytesPerSec > 100_000 && p.DownloadBytesPerSec > 100_000) busy.TrySetResult(p);
        };
        monitor.Start("lo", TimeSpan.FromMilliseconds(200));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            using var peer = await listener.AcceptTcpClientAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Drains the peer, so the client's writes do not stall once the socket buffers fill.
            _ = peer.GetStream().CopyToAsync(Stream.Null, cts.Token);
            var chunk = new byte[64 * 1024];
            // Keeps writing until a busy sample arrives. The 10 s token fails the test if none
            // does.
            while (!busy.Task.IsCompleted)
                await client.GetStream().WriteAsync(chunk, cts.Token);
        }
        finally
        {
            listener.Stop();
        }

        Assert.NotNull(monitor.CurrentSpeed);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is released again before the method
        // returns.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Answers every request on 127.0.0.1 with a fixed body.</summary>
    private sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public string Url { get; }

        public LocalServer(string body)
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                // Serves until Dispose closes the listener.
                while (_listener.IsListening)
                {
                    var ctx = await _listener.GetContextAsync();
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
