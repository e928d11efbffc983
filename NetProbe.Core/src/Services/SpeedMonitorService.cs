using System.Diagnostics;
using System.Net.NetworkInformation;
using NetProbe.Core.Models;

namespace NetProbe.Core.Services;

public sealed class SpeedMonitorService : ISpeedMonitorService
{
    private CancellationTokenSource? _cts;

    public SpeedDataPoint? CurrentSpeed { get; private set; }

    public event EventHandler<SpeedDataPoint>? SpeedUpdated;

    public void Start(string? adapterId, TimeSpan interval)
    {
        // Cancels any earlier loop first, so only one sampler writes CurrentSpeed.
        Stop();
        var nic = adapterId is null
            ? NetworkInfoService.FindActiveAdapter()
            : NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == adapterId);
        // An unknown adapter id, or no active adapter, leaves the service stopped and raises no
        // error.
        if (nic is null) return;

        _cts = new CancellationTokenSource();
        _ = SampleLoopAsync(nic, interval, _cts.Token);
    }

    private async Task SampleLoopAsync(NetworkInterface nic, TimeSpan interval, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval);
        var stats = nic.GetIPStatistics();
        long lastSent = stats.BytesSent, lastReceived = stats.BytesReceived;
        var clock = Stopwatch.StartNew();
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                stats = nic.GetIPStatistics();
                // Divides by the measured time rather than the interval, because ticks can come
                // late. For example, 150000 bytes over 1.5 s gives 100000 B/s.
                var seconds = clock.Elapsed.TotalSeconds;
                clock.Restart();
                // Counters reset when the adapter restarts; such a sample counts as 0.
                var point = new SpeedDataPoint(DateTime.Now,
                    Math.Max(0, stats.BytesSent - lastSent) / seconds,
                    Math.Max(0, stats.BytesReceived - lastReceived) / seconds);
                lastSent = stats.BytesSent;
                lastReceived = stats.BytesReceived;
                CurrentSpeed = point;
                SpeedUpdated?.Invoke(this, point);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (NetworkInformationException)
        {
            // The adapter went away; sampling ends until Start is called again.
        }
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose() => Stop();
}
