using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NetProbe.Core.Helpers;
using NetProbe.Core.Models;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace NetProbe.Capture.Scanner;

public sealed class SynScanner : ISynScanner
{
    private const int Concurrency = 64;
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);

    public async Task ScanAsync(string host, IReadOnlyList<int> ports, Action<PortScanResult> onResult, CancellationToken ct = default)
    {
        var target = await ScanSupport.ResolveAsync(host, ct);
        if (target.AddressFamily != AddressFamily.InterNetwork)
            throw new NotSupportedException("SYN 扫描仅支持 IPv4 地址");

        var local = LocalAddressFor(target);
        var device = FindDevice(target, local) ?? throw new InvalidOperationException($"找不到可到达 {host} 的网卡");
        var srcPort = (ushort)Random.Shared.Next(40000, 60000);
        var pending = new ConcurrentDictionary<int, TaskCompletionSource<PortStatus>>();
        var sendLock = new object();

        device.Open(new DeviceConfiguration { Mode = DeviceModes.MaxResponsiveness, ReadTimeout = 100, Immediate = true });
        try
        {
            device.Filter = $"tcp and src host {target} and dst port {srcPort}";
            device.OnPacketArrival += (_, e) =>
            {
                var tcp = e.GetPacket().GetPacket().Extract<TcpPacket>();
                if (tcp is null || !pending.TryGetValue(tcp.SourcePort, out var tcs)) return;
                if (tcp.Synchronize && tcp.Acknowledgment) tcs.TrySetResult(PortStatus.Open);
                else if (tcp.Reset) tcs.TrySetResult(PortStatus.Closed);
            };
            device.StartCapture();

            var frameFor = FrameBuilder(device, target, local);
            await ParallelWorker.RunAsync(ports, Concurrency, async (port, token) =>
            {
                var tcs = new TaskCompletionSource<PortStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
                pending[port] = tcs;
                var frame = frameFor(srcPort, port);
                var sw = Stopwatch.StartNew();
                lock (sendLock) device.SendPacket(frame);
                PortStatus status;
                try
                {
                    status = await tcs.Task.WaitAsync(ReplyTimeout, token);
                }
                catch (TimeoutException)
                {
                    status = PortStatus.Timeout;
                }
                finally
                {
                    pending.TryRemove(port, out _);
                }
                onResult(new PortScanResult
                {
                    Host = host,
                    Port = port,
                    Status = status,
                    ResponseMs = status == PortStatus.Timeout ? ReplyTimeout.TotalMilliseconds : Math.Round(sw.Elapsed.TotalMilliseconds, 2),
                    ScannedAt = DateTime.Now,
                    Method = ScanMethod.Syn,
                    ServiceName = ScanSupport.ServiceName(port)
                });
            }, ct);
        }
        finally
        {
            if (device.Started) device.StopCapture();
            device.Close();
        }
    }

    private static IPAddress LocalAddressFor(IPAddress target)
    {
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
        udp.Connect(target, 9);
        return ((IPEndPoint)udp.LocalEndPoint!).Address;
    }

    private static LibPcapLiveDevice? FindDevice(IPAddress target, IPAddress local)
    {
        var devices = CaptureDeviceList.New().OfType<LibPcapLiveDevice>().ToList();
        return IPAddress.IsLoopback(target)
            ? devices.FirstOrDefault(d => d.Loopback)
            : devices.FirstOrDefault(d => d.Addresses.Any(a => local.Equals(a.Addr?.ipAddress)));
    }

    private static Func<ushort, int, byte[]> FrameBuilder(LibPcapLiveDevice device, IPAddress target, IPAddress local)
    {
        var seq = (uint)Random.Shared.Next();
        Packet Ip(ushort srcPort, int port)
        {
            var tcp = new TcpPacket(srcPort, (ushort)port) { Synchronize = true, SequenceNumber = seq, WindowSize = 1024 };
            var ip = new IPv4Packet(local, target) { TimeToLive = 64, PayloadPacket = tcp };
            ip.UpdateCalculatedValues();
            ip.UpdateIPChecksum();
            tcp.UpdateTcpChecksum();
            return ip;
        }

        switch (device.LinkType)
        {
            case LinkLayers.Ethernet:
                var srcMac = device.MacAddress ?? PhysicalAddress.None;
                var dstMac = device.Loopback || IPAddress.IsLoopback(target) ? new PhysicalAddress(new byte[6]) : NextHopMac(device, target, local);
                if (srcMac.GetAddressBytes().Length != 6) srcMac = new PhysicalAddress(new byte[6]);
                return (srcPort, port) => new EthernetPacket(srcMac, dstMac, EthernetType.IPv4) { PayloadPacket = Ip(srcPort, port) }.Bytes;
            case LinkLayers.Null:
            case LinkLayers.Loop:
                var family = device.LinkType == LinkLayers.Null ? BitConverter.GetBytes(2) : [0, 0, 0, 2];
                return (srcPort, port) => [.. family, .. Ip(srcPort, port).Bytes];
            case LinkLayers.Raw:
            case LinkLayers.RawLegacy:
                return (srcPort, port) => Ip(srcPort, port).Bytes;
            default:
                throw new NotSupportedException($"不支持的链路类型: {device.LinkType}");
        }
    }

    private static PhysicalAddress NextHopMac(LibPcapLiveDevice device, IPAddress target, IPAddress local)
    {
        if (!OperatingSystem.IsWindows()) return PhysicalAddress.Parse("FF-FF-FF-FF-FF-FF");
        var mask = device.Addresses.FirstOrDefault(a => local.Equals(a.Addr?.ipAddress))?.Netmask?.ipAddress;
        var nextHop = target;
        if (mask is not null && !SameSubnet(target, local, mask))
            nextHop = device.Interface?.GatewayAddresses.FirstOrDefault(g => g.AddressFamily == AddressFamily.InterNetwork) ?? target;
        return ScanSupport.SendArp(nextHop) is { } mac ? new PhysicalAddress(mac) : PhysicalAddress.Parse("FF-FF-FF-FF-FF-FF");
    }

    private static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask)
    {
        var (x, y, m) = (a.GetAddressBytes(), b.GetAddressBytes(), mask.GetAddressBytes());
        return Enumerable.Range(0, 4).All(i => (x[i] & m[i]) == (y[i] & m[i]));
    }
}
