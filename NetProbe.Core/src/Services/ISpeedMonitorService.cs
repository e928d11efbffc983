/*
 * Starts and stops periodic speed measurement for an optional adapter, exposes the latest sample,
 * and raises an event on each update.
 */
using NetProbe.Core.Models;

namespace NetProbe.Core.Services;

public interface ISpeedMonitorService : IDisposable
{
    /// <summary>速度計測を開始する。</summary>
    void Start(string? adapterId, TimeSpan interval);

    void Stop();

    /// <summary>最新の速度データ。</summary>
    SpeedDataPoint? CurrentSpeed { get; }

    event EventHandler<SpeedDataPoint> SpeedUpdated;
}
