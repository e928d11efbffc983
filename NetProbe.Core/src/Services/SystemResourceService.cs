using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NetProbe.Core.Models;

namespace NetProbe.Core.Services;

public sealed class SystemResourceService : ISystemResourceService
{
    private readonly Lock _cpuLock = new();
    private ulong _lastIdle, _lastTotal;
    private CancellationTokenSource? _cts;

    public event EventHandler<SystemResourceSnapshot>? ResourceUpdated;

    public SystemResourceService()
    {
        // Primes the previous idle and total times, so the first snapshot reports CPU use since
        // construction rather than since boot.
        if (OperatingSystem.IsWindows()) SampleCpu();
    }

    public void Start(TimeSpan interval)
    {
        Stop();
        _cts = new CancellationTokenSource();
        _ = LoopAsync(interval, _cts.Token);
    }

    private async Task LoopAsync(TimeSpan interval, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
                ResourceUpdated?.Invoke(this, GetSnapshot());
        }
        catch (OperationCanceledException)
        {
        }
    }

    public SystemResourceSnapshot GetSnapshot()
    {
        var memory = GC.GetGCMemoryInfo();
        // Off Windows the figure comes from the GC's view of memory. For example, a load of 6 GB
        // out of 8 GB available gives 75. With zero available it gives 0.
        var memoryPercent = OperatingSystem.IsWindows() ? SampleMemory()
            : memory.TotalAvailableMemoryBytes > 0 ? memory.MemoryLoadBytes * 100.0 / memory.TotalAvailableMemoryBytes
            : 0;
        var processes = Process.GetProcesses();
        // Only the count is used, and each Process holds a handle, so they are disposed at once.
        // The array length is unaffected by this.
        foreach (var p in processes) p.Dispose();
        return new SystemResourceSnapshot(
            OperatingSystem.IsWindows() ? SampleCpu() : 0,
            memoryPercent,
            IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Length,
            processes.Length);
    }

    /// <summary>CPU busy share since the previous sample, from GetSystemTimes.</summary>
    [SupportedOSPlatform("windows")]
    private double SampleCpu()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
        // The constructor, the timer loop and direct GetSnapshot callers can all sample. The lock
        // keeps reading and storing the previous times as one step.
        lock (_cpuLock)
        {
            var total = kernel + user; // kernel time includes idle time
            var deltaTotal = total - _lastTotal;
            var deltaIdle = idle - _lastIdle;
            _lastTotal = total;
            _lastIdle = idle;
            // Busy time is total minus idle. For example, Δtotal 1000 and Δidle 250 give 75%. Two
            // samples with no clock change give 0 instead of dividing by zero.
            return deltaTotal == 0 ? 0 : Math.Clamp(100.0 * (deltaTotal - deltaIdle) / deltaTotal, 0, 100);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    /// <summary>Physical memory in use, from GlobalMemoryStatusEx.</summary>
    [SupportedOSPlatform("windows")]
    private static double SampleMemory()
    {
        // GlobalMemoryStatusEx needs dwLength set to the struct size before the call. A failed
        // call gives 0.
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        return GlobalMemoryStatusEx(ref status) ? status.dwMemoryLoad : 0;
    }

    /// <summary>
    /// Field order and widths must match the native MEMORYSTATUSEX layout, or dwMemoryLoad is read
    /// from the wrong place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual,
            ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose() => Stop();
}
