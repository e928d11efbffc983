using NetProbe.Core.Models;

namespace NetProbe.Capture.Scanner;

public interface IPortScanner
{
    /// <summary>Scans the ports of one host; <paramref name="onResult"/> gets each port as it finishes.</summary>
    Task ScanAsync(string host, IReadOnlyList<int> ports, Action<PortScanResult> onResult, CancellationToken ct = default);
}

public interface ISynScanner : IPortScanner;
