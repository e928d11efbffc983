using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NetProbe.Core.Helpers;
using NetProbe.Core.Models;

namespace NetProbe.Capture.Scanner;

public sealed class HostScanner : IHostScanner
{
    private const int Concurrency = 64;
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(1);

    public Task ScanAsync(IReadOnlyList<string> addresses, Action<ScannedHost> onHost, CancellationToken ct = default) =>
        ParallelWorker.RunAsync(addresses, Concurrency, async (address, token) => onHost(await ProbeAsync(address, token)), ct);

    private static async Task<ScannedHost> ProbeAsync(string address, CancellationToken ct)
    {
        var ip = IPAddress.Parse(address);
        using var ping = new Ping();
        var sw = Stopwatch.StartNew();
        PingReply reply;
        try
        {
            reply = await ping.SendPingAsync(ip, PingTimeout, cancellationToken: ct);
        }
        catch (PingException)
        {
            return new ScannedHost { IpAddress = address };
        }
        var latency = sw.Elapsed.TotalMilliseconds;
        if (reply.Status != IPStatus.Success)
            return new ScannedHost { IpAddress = address };

        return new ScannedHost
        {
            IpAddress = address,
            IsAlive = true,
            LatencyMs = Math.Round(latency, 2),
            LastSeen = DateTime.Now,
            Hostname = await ReverseLookupAsync(ip, ct),
            MacAddress = OperatingSystem.IsWindows() && ScanSupport.SendArp(ip) is { } mac ? BitConverter.ToString(mac) : ""
        };
    }

    private static async Task<string> ReverseLookupAsync(IPAddress ip, CancellationToken ct)
    {
        try
        {
            var entry = await System.Net.Dns.GetHostEntryAsync(ip.ToString(), ct);
            return entry.HostName == ip.ToString() ? "" : entry.HostName;
        }
        catch (SocketException)
        {
            return "";
        }
    }
}
