using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NetProbe.Capture.Network;
using NetProbe.Core.Helpers;
using NetProbe.Core.Models;

namespace NetProbe.Capture.Quality;

public class MtrEngine : IMtrEngine
{
    private const int RecentCapacity = 300;
    /// <summary>
    /// Every probe sends the same 32 zero bytes.
    /// </summary>
    private static readonly byte[] Payload = new byte[32];

    private readonly IIpGeoService _ipGeo;
    private readonly HostnameCache _hostnames = new();
    private readonly object _lock = new();
    private readonly List<HopStats> _hops = [];
    private int _hopCount;
    private CancellationTokenSource? _cts;

    public event EventHandler<IReadOnlyList<RouteHop>>? RoundCompleted;

    public MtrEngine(IIpGeoService ipGeo) => _ipGeo = ipGeo;

    public void Start(string target, TimeSpan interval, int maxHops)
    {
        // Cancels any earlier run without waiting for it. Collected statistics persist until
        // Reset.
        Stop();
        var cts = _cts = new CancellationTokenSource();
        _ = Task.Run(() => RunAsync(target, interval, Math.Max(1, maxHops), cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    public void Reset()
    {
        lock (_lock)
        {
            _hops.Clear();
            _hopCount = 0;
        }
    }

    private async Task RunAsync(string target, TimeSpan interval, int maxHops, CancellationToken ct)
    {
        IPAddress? address = null;
        // The probe timeout follows the interval, clamped to 500-2000 ms: 1 s gives 1000 ms, 5 s
        // gives 2000 ms.
        var timeout = (int)Math.Clamp(interval.TotalMilliseconds, 500, 2000);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var started = Stopwatch.StartNew();
                // Resolution is retried each round until it succeeds, then cached. A failed round
                // still waits out the interval.
                address ??= await ResolveAsync(target, ct);
                if (address != null)
                {
                    var hops = await RoundAsync(address, maxHops, timeout, ct);
                    if (!ct.IsCancellationRequested)
                        RoundCompleted?.Invoke(this, hops);
                }
                // The interval is measured from the start of the round, so a round longer than the
                // interval starts the next one at once.
                var wait = interval - started.Elapsed;
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private static async Task<IPAddress?> ResolveAsync(string target, CancellationToken ct)
    {
        if (IPAddress.TryParse(target, out var ip)) return ip;
        try
        {
            var addresses = await System.Net.Dns.GetHostAddressesAsync(target, ct);
            // IPv4 is preferred when the name has both families.
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
        }
        catch (SocketException)
        {
            return null;
        }
    }

    private async Task<IReadOnlyList<RouteHop>> RoundAsync(IPAddress target, int maxHops, int timeout, CancellationToken ct)
    {
        int probes;
        // After the first round, only TTLs up to the known path length are probed.
        lock (_lock) probes = _hopCount > 0 ? Math.Min(_hopCount, maxHops) : maxHops;

        // All TTLs are probed concurrently; replies[i] belongs to TTL i + 1.
        var replies = await Task.WhenAll(Enumerable.Range(1, probes).Select(ttl => ProbeAsync(target, ttl, timeout)));
        // A run stopped during probing records nothing.
        ct.ThrowIfCancellationRequested();

        lock (_lock)
        {
            // HopStats are created on demand; index i holds hop i + 1.
            while (_hops.Count < probes)
                _hops.Add(new HopStats(_hops.Count + 1));

            var targetTtl = 0;
            var highest = 0;
            for (var i = 0; i < probes; i++)
            {
                var (replyAddress, ms) = replies[i];
                _hops[i].Record(replyAddress, ms);
                if (replyAddress == null) continue;
                highest = i + 1;
                if (targetTtl == 0 && replyAddress.Equals(target)) targetTtl = i + 1;
            }

            // The trace ends at the target; while it stays silent, grow one hop past the furthest answer.
            _hopCount = targetTtl > 0 ? targetTtl : Math.Max(_hopCount, Math.Min(maxHops, highest + 1));
            return _hops.Take(_hopCount).Select(h => Snapshot(h, target)).ToList();
        }
    }

    private static async Task<(IPAddress? Address, double Ms)> ProbeAsync(IPAddress target, int ttl, int timeout)
    {
        using var ping = new Ping();
        var watch = Stopwatch.StartNew();
        try
        {
            var reply = await ping.SendPingAsync(target, timeout, Payload, new PingOptions(ttl, true));
            var ms = watch.Elapsed.TotalMilliseconds;
            // Routers answer with TtlExpired or TimeExceeded, which count as replies. Any other
            // status is loss, with -1 ms.
            return reply.Status is IPStatus.Success or IPStatus.TtlExpired or IPStatus.TimeExceeded
                ? (reply.Address, ms)
                : (null, -1);
        }
        catch (PingException)
        {
            return (null, -1);
        }
    }

    /// <summary>
    /// Until a hop has answered, the statistics are -1 and the address is "???". StdDev uses the
    /// population form E[x²] - E[x]², clamped at 0 against rounding. Jitter divides by Recv - 1,
    /// the number of differences.
    /// </summary>
    private RouteHop Snapshot(HopStats h, IPAddress target)
    {
        var answered = h.Address != null;
        var address = h.Address?.ToString() ?? "???";
        return new RouteHop
        {
            Hop = h.Hop,
            Address = address,
            Hostname = answered ? _hostnames.Get(address) : "",
            Geo = answered ? _ipGeo.Lookup(address) : "",
            SentCount = h.Sent,
            RecvCount = h.Recv,
            LastMs = h.Last,
            AvgMs = h.Recv > 0 ? h.Sum / h.Recv : -1,
            BestMs = h.Recv > 0 ? h.Best : -1,
            WorstMs = h.Recv > 0 ? h.Worst : -1,
            StdDev = h.Recv > 0 ? Math.Sqrt(Math.Max(0, h.SumSquares / h.Recv - Math.Pow(h.Sum / h.Recv, 2))) : -1,
            Jitter = h.Recv > 1 ? h.JitterSum / (h.Recv - 1) : -1,
            IsTarget = target.Equals(h.Address),
            RecentLatencies = h.Recent.GetAll().ToArray()
        };
    }

    private sealed class HopStats(int hop)
    {
        public int Hop { get; } = hop;
        public IPAddress? Address { get; private set; }
        public int Sent { get; private set; }
        public int Recv { get; private set; }
        public double Last { get; private set; } = -1;
        /// <summary>
        /// MaxValue makes the first answer the best; Snapshot hides it while Recv is 0.
        /// </summary>
        public double Best { get; private set; } = double.MaxValue;
        public double Worst { get; private set; }
        public double Sum { get; private set; }
        public double SumSquares { get; private set; }
        public double JitterSum { get; private set; }
        public CircularBuffer<double> Recent { get; } = new(RecentCapacity);

        // Jitter is the mean difference between consecutive answered probes.
        public void Record(IPAddress? address, double ms)
        {
            // A lost probe counts as sent and stores -1 in Recent, but leaves Last and the other
            // statistics unchanged.
            Sent++;
            Recent.Add(address == null ? -1 : ms);
            if (address == null) return;
            // The difference is taken against the last answered probe, even across losses.
            if (Recv > 0) JitterSum += Math.Abs(ms - Last);
            Address = address;
            Recv++;
            Last = ms;
            Best = Math.Min(Best, ms);
            Worst = Math.Max(Worst, ms);
            Sum += ms;
            SumSquares += ms * ms;
        }
    }
}
