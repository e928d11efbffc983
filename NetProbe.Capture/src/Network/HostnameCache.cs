using System.Collections.Concurrent;
using System.Net;

namespace NetProbe.Capture.Network;

internal sealed class HostnameCache
{
    private readonly ConcurrentDictionary<string, string> _names = new();

    public string Peek(string ip) => _names.TryGetValue(ip, out var name) ? name : "";

    public string Get(string ip)
    {
        if (_names.TryGetValue(ip, out var name)) return name;
        if (_names.TryAdd(ip, "") && IPAddress.TryParse(ip, out var address))
            _ = ResolveAsync(ip, address);
        return "";
    }

    private async Task ResolveAsync(string ip, IPAddress address)
    {
        try
        {
            var entry = await System.Net.Dns.GetHostEntryAsync(address);
            if (!string.IsNullOrEmpty(entry.HostName) && entry.HostName != ip)
                _names[ip] = entry.HostName;
        }
        catch (Exception) { }
    }
}
