using NetProbe.Core.Models;

namespace NetProbe.Capture.Dns;

/// <summary>
/// Both events may be raised on the capture thread, not the caller's thread.
/// </summary>
public interface IEtwDnsCapture
{
    event EventHandler<DnsQueryRecord>? QueryCaptured;
    event EventHandler<string>? Error;
    void Start();
    void Stop();
}
