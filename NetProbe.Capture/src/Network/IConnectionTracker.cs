using NetProbe.Core.Models;

namespace NetProbe.Capture.Network;

public interface IConnectionTracker
{
    IReadOnlyList<ConnectionEntry> GetConnections();
    string GetCachedHostname(string ip);
}
