/*
 * Immutable records that carry host scan results, speed samples, resource readings, captured
 * packets and WebSocket frames. WebSocketMessage also derives display strings from its opcode,
 * direction and payload length.
 */
namespace NetProbe.Core.Models;

public record ScannedHost
{
    public string IpAddress { get; init; } = "";
    public string MacAddress { get; init; } = "";
    public string Hostname { get; init; } = "";
    public string Vendor { get; init; } = "";
    /// <summary>
    /// Defaults to -1 unless a latency is set.
    /// </summary>
    public double LatencyMs { get; init; } = -1;
    public bool IsAlive { get; init; }
    public IReadOnlyList<int> OpenPorts { get; init; } = [];
    public DateTime LastSeen { get; init; }
}

public record SpeedDataPoint(
    DateTime Timestamp,
    double UploadBytesPerSec,
    double DownloadBytesPerSec);

public record SystemResourceSnapshot(
    double CpuUsagePercent,
    double MemoryUsagePercent,
    int ActiveConnectionCount,
    int ProcessCount);

public record TrafficPacket
{
    public int Index { get; init; }
    public DateTime Timestamp { get; init; }
    public string Protocol { get; init; } = "";
    public string SourceAddress { get; init; } = "";
    public string DestinationAddress { get; init; } = "";
    public int Length { get; init; }
    public string Info { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, not null, as Payload and OpenPorts do.
    /// </summary>
    public byte[] RawData { get; init; } = [];
}

public record WebSocketMessage
{
    public int Index { get; init; }
    public DateTime Timestamp { get; init; }
    public WsDirection Direction { get; init; }
    public WsOpcode Opcode { get; init; }
    public byte[] Payload { get; init; } = [];
    public int PayloadLength { get; init; }

    /// <summary>
    /// Decodes as UTF-8 only for non-empty text frames. Other opcodes and empty payloads give null.
    /// </summary>
    public string? Text =>
        Opcode == WsOpcode.Text && Payload.Length > 0
            ? System.Text.Encoding.UTF8.GetString(Payload)
            : null;

    /// <summary>
    /// Any direction other than Sent is shown as received.
    /// </summary>
    public string DirectionLabel => Direction == WsDirection.Sent ? "↑" : "↓";
    public string OpcodeLabel => Opcode switch
    {
        WsOpcode.Text   => "text",
        WsOpcode.Binary => "binary",
        WsOpcode.Close  => "close",
        WsOpcode.Ping   => "ping",
        WsOpcode.Pong   => "pong",
        _               => "unknown",
    };
    /// <summary>
    /// Reads PayloadLength, not Payload.Length. For example, 1536 gives 1.5 KB, 2_097_152 gives 2.0
    /// MB, 500 gives 500 B, and zero gives a dash.
    /// </summary>
    public string SizeLabel => PayloadLength >= 1_048_576 ? $"{PayloadLength / 1_048_576.0:F1} MB"
                             : PayloadLength >= 1024      ? $"{PayloadLength / 1024.0:F1} KB"
                             : PayloadLength != 0         ? $"{PayloadLength} B"
                             : "-";
}
