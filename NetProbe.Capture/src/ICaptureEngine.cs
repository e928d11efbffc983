using NetProbe.Core.Models;

namespace NetProbe.Capture;

/// <summary>
/// Snapshot of drops and run time, read after stopping and on every timer tick.
/// </summary>
public record CaptureStatistics(int DroppedCount, TimeSpan Elapsed);

public interface ICaptureEngine
{
    bool IsRunning { get; }
    CaptureStatistics Statistics { get; }
    event EventHandler<TrafficPacket>? PacketCaptured;
    event EventHandler<string>? ErrorOccurred;
    IReadOnlyList<NetworkAdapterInfo> GetAvailableDevices();
    void Start(string deviceId, string? bpfFilter);
    void Stop();
}
