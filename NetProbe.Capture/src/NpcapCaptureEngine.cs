using System.Net;
using System.Text;
using NetProbe.Core.Models;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace NetProbe.Capture;

public sealed class NpcapCaptureEngine : ICaptureEngine, IDisposable
{
    private const uint PcapIfUp = 0x2;
    private readonly object _lock = new();
    private ILiveDevice? _device;
    private int _index;
    private int _dropped;
    private DateTime _startedAt;
    private TimeSpan _elapsed;

    public bool IsRunning { get; private set; }

    public CaptureStatistics Statistics
    {
        get
        {
            lock (_lock)
            {
                if (!IsRunning) return new CaptureStatistics(_dropped, _elapsed);
                return new CaptureStatistics(ReadDropped(), DateTime.Now - _startedAt);
            }
        }
    }

    public event EventHandler<TrafficPacket>? PacketCaptured;
    public event EventHandler<string>? ErrorOccurred;

    public IReadOnlyList<NetworkAdapterInfo> GetAvailableDevices() =>
        CaptureDeviceList.New().Select(d => d is LibPcapLiveDevice l
            ? new NetworkAdapterInfo(l.Name, l.Interface?.FriendlyName ?? l.Description ?? l.Name, (l.Flags & PcapIfUp) != 0)
            : new NetworkAdapterInfo(d.Name, d.Description ?? d.Name, true)).ToList();

    public void Start(string deviceId, string? bpfFilter)
    {
        Stop();
        var device = CaptureDeviceList.New().FirstOrDefault(d => d.Name == deviceId);
        if (device is null)
        {
            ErrorOccurred?.Invoke(this, $"找不到网卡: {deviceId}");
            return;
        }
        try
        {
            device.Open(DeviceModes.Promiscuous, 500);
            if (!string.IsNullOrWhiteSpace(bpfFilter))
                device.Filter = bpfFilter;
            device.OnPacketArrival += OnPacketArrival;
            lock (_lock)
            {
                _device = device;
                _index = 0;
                _dropped = 0;
                _startedAt = DateTime.Now;
                _elapsed = TimeSpan.Zero;
                IsRunning = true;
            }
            device.StartCapture();
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                _device = null;
                IsRunning = false;
            }
            device.OnPacketArrival -= OnPacketArrival;
            device.Close();
            ErrorOccurred?.Invoke(this, $"启动抓包失败: {ex.Message}");
        }
    }

    public void Stop()
    {
        ILiveDevice? device;
        lock (_lock)
        {
            device = _device;
            if (device is null) return;
            _dropped = ReadDropped();
            _elapsed = DateTime.Now - _startedAt;
            _device = null;
            IsRunning = false;
        }
        device.OnPacketArrival -= OnPacketArrival;
        if (device.Started) device.StopCapture();
        device.Close();
    }

    public void Dispose() => Stop();

    private int ReadDropped()
    {
        try
        {
            var s = _device?.Statistics;
            return s is null ? _dropped : (int)(s.DroppedPackets + s.InterfaceDroppedPackets);
        }
        catch (PcapException)
        {
            return _dropped;
        }
    }

    private void OnPacketArrival(object sender, PacketCapture e)
    {
        var raw = e.GetPacket();
        var (protocol, src, dst, info) = Describe(raw);
        PacketCaptured?.Invoke(this, new TrafficPacket
        {
            Index = Interlocked.Increment(ref _index),
            Timestamp = raw.Timeval.Date.ToLocalTime(),
            Protocol = protocol,
            SourceAddress = src,
            DestinationAddress = dst,
            Length = raw.PacketLength,
            Info = info,
            RawData = raw.Data
        });
    }

    private static (string Protocol, string Src, string Dst, string Info) Describe(RawCapture raw)
    {
        Packet packet;
        try
        {
            packet = raw.GetPacket();
        }
        catch (Exception)
        {
            return (raw.LinkLayerType.ToString(), "", "", "无法解析的数据包");
        }

        var ip = packet.Extract<IPPacket>();
        if (packet.Extract<TcpPacket>() is { } tcp && ip is not null)
        {
            var proto = PortProtocol(tcp.SourcePort, tcp.DestinationPort) ?? "TCP";
            var info = proto == "DNS"
                ? DnsSummary(tcp.PayloadData, 2)
                : $"{tcp.SourcePort} → {tcp.DestinationPort} [{TcpFlags(tcp)}] Seq={tcp.SequenceNumber} Ack={tcp.AcknowledgmentNumber} Win={tcp.WindowSize} Len={tcp.PayloadData?.Length ?? 0}";
            return (proto, Endpoint(ip.SourceAddress, tcp.SourcePort), Endpoint(ip.DestinationAddress, tcp.DestinationPort), info);
        }
        if (packet.Extract<UdpPacket>() is { } udp && ip is not null)
        {
            var proto = PortProtocol(udp.SourcePort, udp.DestinationPort) ?? "UDP";
            var info = proto == "DNS"
                ? DnsSummary(udp.PayloadData, 0)
                : $"{udp.SourcePort} → {udp.DestinationPort} Len={udp.PayloadData?.Length ?? 0}";
            return (proto, Endpoint(ip.SourceAddress, udp.SourcePort), Endpoint(ip.DestinationAddress, udp.DestinationPort), info);
        }
        if (packet.Extract<IcmpV4Packet>() is { } icmp && ip is not null)
            return ("ICMP", ip.SourceAddress.ToString(), ip.DestinationAddress.ToString(), icmp.TypeCode.ToString());
        if (packet.Extract<IcmpV6Packet>() is { } icmp6 && ip is not null)
            return ("ICMPv6", ip.SourceAddress.ToString(), ip.DestinationAddress.ToString(), $"{icmp6.Type} Code={icmp6.Code}");
        if (ip is not null)
            return (ip.Protocol.ToString().ToUpperInvariant(), ip.SourceAddress.ToString(), ip.DestinationAddress.ToString(), $"Len={ip.TotalLength}");
        if (packet.Extract<ArpPacket>() is { } arp)
        {
            var info = arp.Operation == ArpOperation.Request
                ? $"谁是 {arp.TargetProtocolAddress}? 请告诉 {arp.SenderProtocolAddress}"
                : $"{arp.SenderProtocolAddress} 的 MAC 是 {Mac(arp.SenderHardwareAddress.GetAddressBytes())}";
            return ("ARP", arp.SenderProtocolAddress.ToString(), arp.TargetProtocolAddress.ToString(), info);
        }
        if (packet is EthernetPacket eth)
            return (eth.Type.ToString(), Mac(eth.SourceHardwareAddress.GetAddressBytes()), Mac(eth.DestinationHardwareAddress.GetAddressBytes()), $"Len={raw.PacketLength}");
        return (raw.LinkLayerType.ToString(), "", "", $"Len={raw.PacketLength}");
    }

    private static string? PortProtocol(ushort a, ushort b) =>
        a == 53 || b == 53 ? "DNS" : a == 80 || b == 80 ? "HTTP" : a == 443 || b == 443 ? "HTTPS" : null;

    private static string Endpoint(IPAddress address, ushort port) => new IPEndPoint(address, port).ToString();

    private static string Mac(byte[] bytes) => BitConverter.ToString(bytes).Replace('-', ':');

    private static string TcpFlags(TcpPacket tcp)
    {
        var flags = new List<string>();
        if (tcp.Synchronize) flags.Add("SYN");
        if (tcp.Finished) flags.Add("FIN");
        if (tcp.Reset) flags.Add("RST");
        if (tcp.Push) flags.Add("PSH");
        if (tcp.Acknowledgment) flags.Add("ACK");
        if (tcp.Urgent) flags.Add("URG");
        return string.Join(", ", flags);
    }

    private static string DnsSummary(byte[]? payload, int offset)
    {
        if (payload is null || payload.Length < offset + 12) return "DNS";
        var kind = (payload[offset + 2] & 0x80) != 0 ? "标准查询响应" : "标准查询";
        var labels = new List<string>();
        var i = offset + 12;
        while (i < payload.Length && payload[i] is > 0 and < 64 && i + 1 + payload[i] <= payload.Length)
        {
            labels.Add(Encoding.ASCII.GetString(payload, i + 1, payload[i]));
            i += payload[i] + 1;
        }
        return $"{kind} {string.Join('.', labels)}";
    }
}
