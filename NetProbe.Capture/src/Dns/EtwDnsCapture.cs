using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using NetProbe.Core.Models;
using NetProbe.Core.Services;

namespace NetProbe.Capture.Dns;

public class EtwDnsCapture : IEtwDnsCapture
{
    private const string SessionName = "NetProbe-DnsClient";
    private const string ProviderName = "Microsoft-Windows-DNS-Client";
    private const int QueryStartEvent = 3006;
    private const int QueryCompletedEvent = 3008;

    /// <summary>
    /// Maps record type numbers to names. Any other type is shown as its number.
    /// </summary>
    private static readonly Dictionary<int, string> QueryTypes = new()
    {
        [1] = "A", [2] = "NS", [5] = "CNAME", [12] = "PTR", [15] = "MX",
        [16] = "TXT", [28] = "AAAA", [33] = "SRV", [65] = "HTTPS"
    };

    private readonly IProcessInfoService _processInfo;
    private readonly object _lock = new();
    /// <summary>
    /// Start timestamps keyed by "name|type|pid", kept until the matching completion event.
    /// </summary>
    private readonly Dictionary<string, double> _pending = new();
    private TraceEventSession? _session;
    private bool _running;
    private int _nextId;

    public event EventHandler<DnsQueryRecord>? QueryCaptured;
    public event EventHandler<string>? Error;

    public EtwDnsCapture(IProcessInfoService processInfo) => _processInfo = processInfo;

    /// <summary>
    /// A second Start while running returns at once. The session runs on a background thread, so it
    /// does not keep the process alive.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_running) return;
            _running = true;
        }
        new Thread(Run) { IsBackground = true, Name = "EtwDnsCapture" }.Start();
    }

    /// <summary>
    /// _running is cleared under the lock before the session is disposed. Run then sees the stop
    /// and does not report the error caused by the teardown.
    /// </summary>
    public void Stop()
    {
        TraceEventSession? session;
        lock (_lock)
        {
            _running = false;
            session = _session;
            _session = null;
        }
        session?.Dispose();
    }

    private void Run()
    {
        TraceEventSession? session = null;
        try
        {
            session = new TraceEventSession(SessionName);
            lock (_lock)
            {
                // Stop may have run while the session was being created. In that case Run quits,
                // and the finally block disposes the session.
                if (!_running) return;
                _session = session;
            }
            session.EnableProvider(ProviderName);
            session.Source.Dynamic.All += OnEvent;
            // Blocks until the session is disposed.
            session.Source.Process();
        }
        catch (Exception ex)
        {
            bool report;
            lock (_lock) report = _running;
            if (report) Error?.Invoke(this, "DNS 捕获失败: " + ex.Message);
        }
        finally
        {
            session?.Dispose();
            lock (_lock)
            {
                // State is reset only if this run still owns the session, so a newer Start is not
                // marked as stopped.
                if (_session == session)
                {
                    _session = null;
                    _running = false;
                }
            }
        }
    }

    private void OnEvent(TraceEvent data)
    {
        var id = (int)data.ID;
        if (id != QueryStartEvent && id != QueryCompletedEvent) return;

        var name = data.PayloadByName("QueryName") as string ?? "";
        var type = Convert.ToInt32(data.PayloadByName("QueryType") ?? 0);
        // A second identical query from the same process, sent before the first completes,
        // overwrites the earlier start time.
        var key = $"{name}|{type}|{data.ProcessID}";
        if (id == QueryStartEvent)
        {
            // Once more than 1000 starts are unmatched, the whole table is dropped. Completions
            // for those queries then report 0 ms.
            if (_pending.Count > 1000) _pending.Clear();
            _pending[key] = data.TimeStampRelativeMSec;
            return;
        }

        // Example: a start at 120.5 ms and completion at 134.0 ms gives 13.5 ms. A completion with
        // no stored start gets 0.
        var duration = _pending.Remove(key, out var started) ? data.TimeStampRelativeMSec - started : 0;
        var status = Convert.ToInt32(data.PayloadByName("QueryStatus") ?? 0);
        QueryCaptured?.Invoke(this, new DnsQueryRecord
        {
            Id = Interlocked.Increment(ref _nextId),
            Timestamp = data.TimeStamp,
            QueryName = name,
            QueryType = QueryTypes.TryGetValue(type, out var typeName) ? typeName : type.ToString(),
            Result = FormatResults(data.PayloadByName("QueryResults") as string ?? ""),
            Status = status switch
            {
                0 => "成功",
                9003 => "NXDOMAIN",
                9002 => "SERVFAIL",
                9501 or 1460 => "无应答",
                _ => status.ToString()
            },
            DurationMs = duration,
            ProcessId = data.ProcessID,
            ProcessName = _processInfo.GetProcessName(data.ProcessID)
        });
    }

    // QueryResults looks like "type:  5 alias.example.com;::ffff:1.2.3.4;2001:db8::1;".
    private static string FormatResults(string results) => string.Join(", ", results
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(r => r.StartsWith("type:", StringComparison.Ordinal) ? r.Split(' ', StringSplitOptions.RemoveEmptyEntries)[^1] : r)
        .Select(r => r.StartsWith("::ffff:", StringComparison.Ordinal) ? r[7..] : r));
}
