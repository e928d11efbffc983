using NetProbe.Core.Models;

namespace NetProbe.Capture.Network;

public interface IRouteTableService
{
    IReadOnlyList<RouteEntry> GetRoutes(bool ipv6);
    string AddRoute(string destination, int prefixLength, string gateway, int interfaceIndex, int metric, bool persistent);
    void DeleteRoute(string destination, int prefixLength, string nextHop, int interfaceIndex);
}
