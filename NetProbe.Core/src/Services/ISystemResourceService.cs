/*
 * Samples system resources at a set interval between Start and Stop, with on-demand snapshots and
 * update events.
 */
using NetProbe.Core.Models;

namespace NetProbe.Core.Services;

public interface ISystemResourceService : IDisposable
{
    void Start(TimeSpan interval);
    void Stop();
    SystemResourceSnapshot GetSnapshot();
    event EventHandler<SystemResourceSnapshot> ResourceUpdated;
}
