using System.Net;
using System.Net.Sockets;
using System.Text;
using NetProbe.Capture;
using NetProbe.Core.Models;

namespace NetProbe.Tests;

public class CaptureTests
{
    private static async Task<TrafficPacket> CaptureOne(string filter, Func<Task> send)
    {
        using var engine = new NpcapCaptureEngine();
        // These tests need a capture device with the id "lo".
        Assert.Contains(engine.GetAvailableDevices(), d => d.Id == "lo");
        // Continuations run asynchronously, so the awaiting test never runs inside the engine's
        // event callback.
        var got = new TaskCompletionSource<TrafficPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first captured packet completes the task. Later packets are ignored.
        engine.PacketCaptured += (_, p) => got.TrySetResult(p);
        engine.ErrorOccurred += (_, e) => got.TrySetException(new Exception(e));

        engine.Start("lo", filter);
        Assert.True(engine.IsRunning);
        await send();
        var packet = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        engine.Stop();
        Assert.False(engine.IsRunning);
        return packet;
    }

    [Fact]
    public async Task CapturesUdpDatagramOnLoopbackUnderFilter()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)receiver.Client.LocalEndPoint!).Port;
        var senderPort = ((IPEndPoint)sender.Client.LocalEndPoint!).Port;
        var payload = Encoding.ASCII.GetBytes("netprobe-capture-test");

        var packet = await CaptureOne($"udp and dst port {port}",
            async () => await sender.SendAsync(payload, new IPEndPoint(IPAddress.Loopback, port)));

        Assert.Equal(1, packet.Index);
        Assert.Equal("UDP", packet.Protocol);
        Assert.Equal($"127.0.0.1:{senderPort}", packet.SourceAddress);
        Assert.Equal($"127.0.0.1:{port}", packet.DestinationAddress);
        Assert.Equal(packet.RawData.Length, packet.Length);
        // The payload sits at the end of the raw frame, after the link, IP and UDP headers.
        Assert.Equal(payload, packet.RawData[^payload.Length..]);
        Assert.Contains($"{senderPort} → {port}", packet.Info);
    }

    [Fact]
    public async Task Port53IsDnsWithQueryName()
    {
        using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // A DNS header (id, recursion-desired flag, one question) is followed by the name as
        // length-prefixed labels, then type A and class IN. No server has to listen on port 53,
        // because the outgoing datagram is what gets captured.
        byte[] query = [0x12, 0x34, 0x01, 0, 0, 1, 0, 0, 0, 0, 0, 0,
            7, .. "example"u8, 4, .. "test"u8, 0, 0, 1, 0, 1];

        var packet = await CaptureOne("udp and dst port 53",
            async () => await sender.SendAsync(query, new IPEndPoint(IPAddress.Loopback, 53)));

        Assert.Equal("DNS", packet.Protocol);
        Assert.Equal("标准查询 example.test", packet.Info);
    }

    [Fact]
    public void BadFilterRaisesErrorAndDoesNotRun()
    {
        using var engine = new NpcapCaptureEngine();
        string? error = null;
        engine.ErrorOccurred += (_, e) => error = e;

        engine.Start("lo", "this is not bpf");

        // A bad filter must fail inside Start itself, because these asserts follow without
        // waiting.
        Assert.False(engine.IsRunning);
        Assert.False(string.IsNullOrEmpty(error));
    }
}
