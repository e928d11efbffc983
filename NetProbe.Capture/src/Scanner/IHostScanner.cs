using NetProbe.Core.Models;

namespace NetProbe.Capture.Scanner;

public interface IHostScanner
{
    /// <summary>Pings each address; <paramref name="onHost"/> gets each result as soon as it is known.</summary>
    Task ScanAsync(IReadOnlyList<string> addresses, Action<ScannedHost> onHost, CancellationToken ct = default);
}
