/*
 * Supplies host details, the adapter list, network info for an optional adapter id, and
 * availability.
 */
using NetProbe.Core.Models;

namespace NetProbe.Core.Services;

public interface INetworkInfoService
{
    HostInfo GetHostInfo();
    NetworkInfo GetNetworkInfo(string? adapterId = null);
    IReadOnlyList<NetworkAdapterInfo> GetAdapters();
    bool IsNetworkAvailable { get; }
}
