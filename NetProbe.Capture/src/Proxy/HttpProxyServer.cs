using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NetProbe.Core.Models;

namespace NetProbe.Capture.Proxy;

/// <summary>Local capturing proxy: HTTP relay, CONNECT tunnels (decrypted with per-host certificates when enabled) and WebSocket frames.</summary>
public class HttpProxyServer
{
    private readonly CertificateManager _certManager;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private int _sessionId;

    public HttpProxyServer(CertificateManager certManager) => _certManager = certManager;

    public bool HttpsDecryptionEnabled { get; set; }
    /// <summary>"host:port" of a proxy that outgoing traffic goes through; null for direct connections.</summary>
    public string? UpstreamProxy { get; set; }
    public bool IsRunning { get; private set; }
    public int Port { get; private set; }

    public event EventHandler<HttpSession>? SessionCaptured;
    public event EventHandler<(int sessionId, WebSocketMessage msg)>? WebSocketMessageCaptured;
    public event EventHandler<int>? WebSocketClosed;
    public event EventHandler<string>? ErrorOccurred;

    public void Start(int port)
    {
        if (IsRunning) return;
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            ErrorOccurred?.Invoke(this, $"代理启动失败，端口 {port} 不可用: {ex.Message}");
            return;
        }
        _listener = listener;
        _cts = new CancellationTokenSource();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        IsRunning = true;
        _ = AcceptLoopAsync(listener, _cts.Token);
    }

    public void Stop()
    {
        if (!IsRunning) return;
        IsRunning = false;
        _cts?.Cancel();
        _listener?.Stop();
        _cts?.Dispose();
        _cts = null;
        _listener = null;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                if (ct.IsCancellationRequested) return;
                continue;
            }
            _ = HandleClientAsync(client, ct);
        }
    }

    private async Task HandleClientAsync(TcpClient tcp, CancellationToken ct)
    {
        using (tcp)
        {
            try
            {
                await ServeAsync(new HttpStream(tcp.GetStream()), "http", null, ct);
            }
            catch (Exception)
            {
                // A failed or cancelled connection only ends that connection.
            }
        }
    }

    /// <summary>Serves requests from one client connection; <paramref name="tunnel"/> is the CONNECT authority inside a tunnel.</summary>
    private async Task ServeAsync(HttpStream client, string scheme, string? tunnel, CancellationToken ct)
    {
        Upstream? upstream = null;
        try
        {
            var keepAlive = true;
            while (keepAlive && await client.ReadHeadAsync(ct) is { } req)
            {
                var parts = req.StartLine.Split(' ');
                if (parts.Length != 3) return;
                var (method, target) = (parts[0], parts[1]);
                if (method == "CONNECT" && tunnel is null)
                {
                    await HandleConnectAsync(client, target, ct);
                    return;
                }

                var absolute = target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                if (tunnel is null && !absolute)
                {
                    await WriteStatusAsync(client, "400 Bad Request", "代理只接受绝对地址的请求", ct);
                    return;
                }
                Uri uri;
                if (absolute)
                {
                    uri = new Uri(target);
                    var pathStart = target.IndexOfAny(['/', '?'], target.IndexOf("://", StringComparison.Ordinal) + 3);
                    target = pathStart < 0 ? "/" : target[pathStart..];
                    if (target[0] == '?') target = "/" + target;
                }
                else
                {
                    uri = new Uri($"{scheme}://{tunnel}{target}");
                }
                (keepAlive, upstream) = await ExchangeAsync(client, req, method, target, uri, tunnel is not null, upstream, ct);
            }
        }
        finally
        {
            upstream?.Dispose();
        }
    }

    private async Task<(bool KeepAlive, Upstream? Upstream)> ExchangeAsync(HttpStream client, HttpHead req, string method,
        string path, Uri uri, bool tunnelled, Upstream? upstream, CancellationToken ct)
    {
        var timestamp = DateTime.Now;
        var watch = Stopwatch.StartNew();
        var requestHeaders = req.ToString().TrimEnd();
        var proxy = UpstreamProxy;
        var viaProxy = !tunnelled && proxy is not null;
        var key = viaProxy ? "proxy " + proxy : uri.Scheme + "://" + uri.Authority;
        if (upstream is not null && (upstream.Key != key || !upstream.IsAlive))
        {
            upstream.Dispose();
            upstream = null;
        }
        try
        {
            upstream ??= await OpenUpstreamAsync(uri, key, proxy, tunnelled, ct);
        }
        catch (Exception ex) when (ex is SocketException or IOException or AuthenticationException)
        {
            ErrorOccurred?.Invoke(this, $"连接 {uri.Authority} 失败: {ex.Message}");
            await WriteStatusAsync(client, "502 Bad Gateway", ex.Message, ct);
            return (false, null);
        }

        if (req["Expect"]?.Contains("100-continue", StringComparison.OrdinalIgnoreCase) == true)
        {
            req.Remove("Expect");
            await client.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray(), ct);
        }
        req.Remove("Proxy-Connection");
        if (!viaProxy) req.Remove("Proxy-Authorization");
        req.Remove("Sec-WebSocket-Extensions"); // no permessage-deflate, so frames stay readable
        var version = req.StartLine[(req.StartLine.LastIndexOf(' ') + 1)..];
        req.StartLine = $"{method} {(viaProxy ? uri.Scheme + "://" + uri.Authority + path : path)} {version}";
        await upstream.Stream.WriteAsync(req.ToBytes(), ct);
        var requestBody = new MemoryStream();
        if (IsChunked(req) || req["Content-Length"] is not null)
            await RelayBodyAsync(client, upstream.Stream, req, requestBody, ct);

        HttpHead? resp;
        int status;
        while (true)
        {
            resp = await upstream.Stream.ReadHeadAsync(ct);
            if (resp is null)
            {
                upstream.Dispose();
                await WriteStatusAsync(client, "502 Bad Gateway", "上游服务器没有返回响应", ct);
                return (false, null);
            }
            var code = resp.StartLine.Split(' ', 3);
            status = code.Length > 1 && int.TryParse(code[1], out var s) ? s : 0;
            await client.WriteAsync(resp.ToBytes(), ct);
            if (status is < 100 or >= 200 || status == 101) break;
        }

        var isWebSocket = status == 101;
        var hasBody = !isWebSocket && method != "HEAD" && status is not (204 or 304);
        var untilClose = hasBody && !IsChunked(resp) && resp["Content-Length"] is null;
        var responseBody = new MemoryStream();
        var size = hasBody ? await RelayBodyAsync(upstream.Stream, client, resp, responseBody, ct) : 0;
        var typeLabel = isWebSocket ? "ws" : GetTypeLabel(resp["Content-Type"] ?? req["Content-Type"] ?? "");
        var session = new HttpSession
        {
            Id = Interlocked.Increment(ref _sessionId),
            Timestamp = timestamp,
            Method = method,
            Url = uri.AbsoluteUri,
            Host = uri.Authority,
            Path = path,
            StatusCode = status,
            ContentType = resp["Content-Type"] ?? "",
            TypeLabel = typeLabel,
            DurationMs = watch.Elapsed.TotalMilliseconds,
            Size = size,
            RequestHeaders = requestHeaders,
            RequestBody = BodyText(requestBody, req, GetTypeLabel(req["Content-Type"] ?? "")),
            ResponseHeaders = resp.ToString().TrimEnd(),
            ResponseBody = BodyText(responseBody, resp, typeLabel),
            IsWebSocket = isWebSocket,
            IsWsConnected = isWebSocket,
        };
        SessionCaptured?.Invoke(this, session);

        if (isWebSocket)
        {
            await RelayWebSocketAsync(client, upstream.Stream, session.Id, ct);
            upstream.Dispose();
            return (false, null);
        }
        if (untilClose || IsClose(resp) || IsClose(req))
        {
            upstream.Dispose();
            return (false, null);
        }
        return (true, upstream);
    }

    private async Task HandleConnectAsync(HttpStream client, string authority, CancellationToken ct)
    {
        var uri = new Uri("http://" + authority);
        var hostPort = $"{uri.Host}:{uri.Port}";
        await client.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray(), ct);
        var first = await client.PeekAsync(ct);
        if (first < 0) return;
        if (first != 0x16) // not a TLS handshake: plain HTTP (e.g. ws://) inside the tunnel
        {
            await ServeAsync(client, "http", hostPort, ct);
            return;
        }
        if (HttpsDecryptionEnabled)
        {
            using var tls = new SslStream(client);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certManager.GetHostCertificate(uri.IdnHost),
                ApplicationProtocols = [SslApplicationProtocol.Http11],
            }, ct);
            await ServeAsync(new HttpStream(tls), "https", hostPort, ct);
            return;
        }

        Upstream upstream;
        try
        {
            upstream = await OpenUpstreamAsync(uri, "", UpstreamProxy, true, ct);
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            ErrorOccurred?.Invoke(this, $"连接 {authority} 失败: {ex.Message}");
            return;
        }
        using (upstream)
            await RunBothAsync(t => client.CopyToAsync(upstream.Stream, t), t => upstream.Stream.CopyToAsync(client, t), ct);
    }

    private async Task<Upstream> OpenUpstreamAsync(Uri uri, string key, string? proxy, bool tunnelled, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            if (proxy is not null)
            {
                var proxyUri = new Uri("http://" + proxy);
                await tcp.ConnectAsync(proxyUri.IdnHost, proxyUri.Port, ct);
            }
            else
            {
                await tcp.ConnectAsync(uri.IdnHost, uri.Port, ct);
            }
            var stream = new HttpStream(tcp.GetStream());
            if (proxy is not null && tunnelled)
            {
                var authority = $"{uri.Host}:{uri.Port}";
                await stream.WriteAsync(Encoding.Latin1.GetBytes($"CONNECT {authority} HTTP/1.1\r\nHost: {authority}\r\n\r\n"), ct);
                var head = await stream.ReadHeadAsync(ct);
                if (head?.StartLine.Split(' ') is not [_, ['2', ..], ..])
                    throw new IOException($"上游代理拒绝连接: {head?.StartLine}");
            }
            if (uri.Scheme == Uri.UriSchemeHttps)
            {
                var tls = new SslStream(stream, false, ValidateUpstreamCertificate);
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = uri.IdnHost,
                    ApplicationProtocols = [SslApplicationProtocol.Http11],
                }, ct);
                stream = new HttpStream(tls);
            }
            return new Upstream(tcp, stream, key);
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>Origin certificates must chain to the system roots, or to our own root (which the user trusts by installing it).</summary>
    private bool ValidateUpstreamCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;
        if (errors != SslPolicyErrors.RemoteCertificateChainErrors || certificate is not X509Certificate2 cert) return false;
        using var ownChain = new X509Chain();
        ownChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        ownChain.ChainPolicy.CustomTrustStore.Add(_certManager.RootCertificate);
        ownChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return ownChain.Build(cert);
    }

    private async Task RelayWebSocketAsync(HttpStream client, HttpStream server, int sessionId, CancellationToken ct)
    {
        var index = new StrongBox<int>();
        await RunBothAsync(
            t => RelayFramesAsync(client, server, WsDirection.Sent, sessionId, index, t),
            t => RelayFramesAsync(server, client, WsDirection.Received, sessionId, index, t), ct);
        WebSocketClosed?.Invoke(this, sessionId);
    }

    /// <summary>Forwards frames unchanged and reports each one with its payload unmasked.</summary>
    private async Task RelayFramesAsync(HttpStream src, Stream dst, WsDirection direction, int sessionId, StrongBox<int> index, CancellationToken ct)
    {
        var header = new byte[14];
        while (await src.ReadAtLeastAsync(header.AsMemory(0, 2), 2, false, ct) == 2)
        {
            var lengthCode = header[1] & 0x7F;
            var masked = (header[1] & 0x80) != 0;
            var headerLength = 2 + (lengthCode == 126 ? 2 : lengthCode == 127 ? 8 : 0) + (masked ? 4 : 0);
            await src.ReadExactlyAsync(header.AsMemory(2, headerLength - 2), ct);
            var length = lengthCode switch
            {
                126 => BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)),
                127 => checked((int)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(2))),
                _ => lengthCode,
            };
            var payload = new byte[length];
            await src.ReadExactlyAsync(payload, ct);
            await dst.WriteAsync(header.AsMemory(0, headerLength), ct);
            await dst.WriteAsync(payload, ct);
            if (masked)
                for (var i = 0; i < payload.Length; i++) payload[i] ^= header[headerLength - 4 + i % 4];

            WebSocketMessageCaptured?.Invoke(this, (sessionId, new WebSocketMessage
            {
                Index = Interlocked.Increment(ref index.Value),
                Timestamp = DateTime.Now,
                Direction = direction,
                Opcode = (WsOpcode)(header[0] & 0x0F),
                Payload = payload,
                PayloadLength = length,
            }));
        }
    }

    /// <summary>Runs two relays; when either ends the other is cancelled.</summary>
    private static async Task RunBothAsync(Func<CancellationToken, Task> first, Func<CancellationToken, Task> second, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var a = first(cts.Token);
        var b = second(cts.Token);
        await Task.WhenAny(a, b);
        cts.Cancel();
        try
        {
            await Task.WhenAll(a, b);
        }
        catch (Exception)
        {
            // The relay that was cut off, or a peer that reset the connection.
        }
    }

    /// <summary>Relays a chunked, Content-Length or until-close body; returns the decoded body length.</summary>
    private static async Task<long> RelayBodyAsync(HttpStream src, Stream dst, HttpHead head, MemoryStream capture, CancellationToken ct)
    {
        if (!IsChunked(head))
            return long.TryParse(head["Content-Length"], out var length)
                ? await src.RelayAsync(dst, length, capture, ct)
                : await src.RelayAsync(dst, -1, capture, ct);

        long total = 0;
        while (true)
        {
            var line = await src.ReadLineAsync(ct) ?? throw new EndOfStreamException();
            await dst.WriteAsync(Encoding.Latin1.GetBytes(line + "\r\n"), ct);
            var size = long.Parse(line.Split(';')[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (size == 0) break;
            total += await src.RelayAsync(dst, size, capture, ct);
            await src.ReadLineAsync(ct);
            await dst.WriteAsync("\r\n"u8.ToArray(), ct);
        }
        string? trailer;
        do
        {
            trailer = await src.ReadLineAsync(ct) ?? "";
            await dst.WriteAsync(Encoding.Latin1.GetBytes(trailer + "\r\n"), ct);
        } while (trailer.Length > 0);
        return total;
    }

    private static bool IsChunked(HttpHead head) => head.HasToken("Transfer-Encoding", "chunked");

    private static bool IsClose(HttpHead head) =>
        head.HasToken("Connection", "close")
        || ((head.StartLine.StartsWith("HTTP/1.0") || head.StartLine.EndsWith("HTTP/1.0")) && !head.HasToken("Connection", "keep-alive"));

    private static async Task WriteStatusAsync(Stream client, string status, string message, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(message);
        var head = $"HTTP/1.1 {status}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await client.WriteAsync(Encoding.Latin1.GetBytes(head), ct);
        await client.WriteAsync(body, ct);
    }

    internal static string GetTypeLabel(string contentType)
    {
        var type = contentType.Split(';')[0].Trim().ToLowerInvariant();
        return type switch
        {
            "" => "other",
            _ when type.Contains("json") => "json",
            _ when type.Contains("html") => "html",
            _ when type.Contains("javascript") || type.Contains("ecmascript") => "js",
            "text/css" => "css",
            _ when type.StartsWith("image/") => "img",
            _ when type.StartsWith("font/") || type.Contains("font-") || type.EndsWith("-font") => "font",
            _ when type.Contains("xml") => "xml",
            "application/pdf" => "pdf",
            "application/x-www-form-urlencoded" or "multipart/form-data" => "form",
            _ when type.StartsWith("text/") => "text",
            _ when type.StartsWith("video/") => "video",
            _ when type.StartsWith("audio/") => "audio",
            "application/octet-stream" or "application/zip" or "application/gzip" or "application/wasm"
                or "application/x-protobuf" or "application/grpc" => "bin",
            _ => "other",
        };
    }

    private static string BodyText(MemoryStream capture, HttpHead head, string typeLabel)
    {
        if (capture.Length == 0) return "";
        var bytes = capture.ToArray();
        try
        {
            bytes = Decompress(bytes, head["Content-Encoding"]);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            // Truncated or damaged: shown as captured.
        }
        var textual = typeLabel is "json" or "html" or "js" or "css" or "xml" or "form" or "text"
            || (typeLabel == "other" && !bytes.AsSpan(0, Math.Min(bytes.Length, 512)).Contains((byte)0));
        return textual ? Encoding.UTF8.GetString(bytes) : $"[二进制数据 {bytes.Length} 字节]";
    }

    private static byte[] Decompress(byte[] data, string? contentEncoding)
    {
        var input = new MemoryStream(data);
        using Stream? decoder = contentEncoding?.Trim().ToLowerInvariant() switch
        {
            "gzip" => new GZipStream(input, CompressionMode.Decompress),
            "deflate" => new ZLibStream(input, CompressionMode.Decompress),
            "br" => new BrotliStream(input, CompressionMode.Decompress),
            _ => null,
        };
        if (decoder is null) return data;
        var output = new MemoryStream();
        decoder.CopyTo(output);
        return output.ToArray();
    }

    private sealed class Upstream(TcpClient tcp, HttpStream stream, string key) : IDisposable
    {
        public HttpStream Stream => stream;
        public string Key => key;
        /// <summary>An idle keep-alive connection that became readable was closed (or broken) by the server.</summary>
        public bool IsAlive => tcp.Connected && !tcp.Client.Poll(0, SelectMode.SelectRead);

        public void Dispose()
        {
            stream.Dispose();
            tcp.Dispose();
        }
    }
}
