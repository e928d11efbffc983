using NetProbe.Core.Models;

namespace NetProbe.Capture.Quality;

public interface IMtrEngine
{
    /// <summary>
    /// Raised once per finished round with per-hop statistics.
    /// </summary>
    event EventHandler<IReadOnlyList<RouteHop>>? RoundCompleted;
    void Start(string target, TimeSpan interval, int maxHops);
    void Stop();
    void Reset();
}
