using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NetProbe.Capture.Proxy;
using NetProbe.Core.Models;

namespace NetProbe.Tests;

public class ProxyTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly string _dir = Directory.CreateTempSubdirectory("netprobe-proxy").FullName;
    private readonly CertificateManager _certs;
    private readonly HttpProxyServer _proxy;
    private readonly List<HttpListener> _servers = [];

    public ProxyTests()
    {
        _certs = new CertificateManager(_dir);
        _proxy = new HttpProxyServer(_certs);
        // Port 0 lets the proxy choose a free port, which is read back through Port.
        _proxy.Start(0);
    }

    public void Dispose()
    {
        _proxy.Stop();
        foreach (var server in _servers) server.Close();
        Directory.Delete(_dir, true);
    }

    private WebProxy Proxy => new($"http://127.0.0.1:{_proxy.Port}");

    private string Serve(Func<HttpListenerContext, Task> handle)
    {
        // Finds a free port up front, because HttpListener cannot bind port 0 itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _servers.Add(listener);
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                // The handler is not awaited, so a slow request does not hold up the next accept.
                // Once the listener is closed, the wait throws and the loop ends.
                try { _ = handle(await listener.GetContextAsync()); }
                catch (Exception) { return; }
            }
        });
        return $"http://127.0.0.1:{port}/";
    }

    private Task<HttpSession> NextSession()
    {
        var tcs = new TaskCompletionSource<HttpSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribes before the request is sent, so the session cannot be missed. Handlers stay
        // attached, and TrySetResult ignores later sessions.
        _proxy.SessionCaptured += (_, s) => tcs.TrySetResult(s);
        return tcs.Task.WaitAsync(Timeout);
    }

    [Fact]
    public async Task Get_IsRelayedAndCapturedOnce()
    {
        var url = Serve(async ctx =>
        {
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync("{\"ok\":true}"u8.ToArray());
            ctx.Response.Close();
        });
        var count = 0;
        _proxy.SessionCaptured += (_, _) => Interlocked.Increment(ref count);
        var captured = NextSession();
        using var client = new HttpClient(new HttpClientHandler { Proxy = Proxy }) { Timeout = Timeout };

        var body = await client.GetStringAsync(url + "api?id=7");

        var s = await captured;
        Assert.Equal("{\"ok\":true}", body);
        Assert.Equal(("GET", url + "api?id=7", 200, "json"), (s.Method, s.Url, s.StatusCode, s.TypeLabel));
        Assert.Equal("{\"ok\":true}", s.ResponseBody);
        // Size is the response body length: {"ok":true} is 11 bytes.
        Assert.Equal(11, s.Size);
        // Gives a duplicate SessionCaptured time to arrive before the count is checked.
        await Task.Delay(200);
        Assert.Equal(1, count);
    }

    [Fact]
    public async Task PostWithChunkedResponse_PassesIntactOverKeepAlive()
    {
        // About 18890 characters, written in 5000-character slices, so the response spans several
        // flushed chunks.
        var text = string.Concat(Enumerable.Range(0, 2000).Select(i => $"line {i}\n"));
        var url = Serve(async ctx =>
        {
            var request = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            ctx.Response.SendChunked = true;
            ctx.Response.ContentType = "text/plain";
            for (var i = 0; i < text.Length; i += 5000)
            {
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text[i..Math.Min(text.Length, i + 5000)]));
                await ctx.Response.OutputStream.FlushAsync();
            }
            // Echoing the request body proves the POST body was relayed upstream.
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(request));
            ctx.Response.Close();
        });
        using var client = new HttpClient(new HttpClientHandler { Proxy = Proxy }) { Timeout = Timeout };

        // The second round reuses the kept-alive connection. It only passes if the proxy finds the
        // exact end of the first chunked response.
        for (var round = 0; round < 2; round++)
        {
            var captured = NextSession();
            var response = await client.PostAsync(url, new StringContent("a=1&b=2", Encoding.UTF8, "application/x-www-form-urlencoded"));
            Assert.Equal("chunked", Assert.Single(response.Headers.TransferEncoding).Value);
            Assert.Equal(text + "a=1&b=2", await response.Content.ReadAsStringAsync());
            var s = await captured;
            Assert.Equal(("POST", "a=1&b=2", "text"), (s.Method, s.RequestBody, s.TypeLabel));
            Assert.Equal(text + "a=1&b=2", s.ResponseBody);
        }
    }

    [Fact]
    public async Task HttpsWithDecryption_IsCapturedWithHttpsUrl()
    {
        var tlsServer = new TcpListener(IPAddress.Loopback, 0);
        tlsServer.Start();
        var port = ((IPEndPoint)tlsServer.LocalEndpoint).Port;
        var serverTask = Task.Run(async () =>
        {
            using var tcp = await tlsServer.AcceptTcpClientAsync();
            await using var tls = new SslStream(tcp.GetStream());
            // The server presents a host certificate issued by this test's root, so the callback's
            // custom trust store accepts it.
            await tls.AuthenticateAsServerAsync(_certs.GetHostCertificate("127.0.0.1"));
            var reader = new StreamReader(tls);
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            // Connection: close plus Content-Length marks where the response ends, since the
            // server reads nothing further.
            await tls.WriteAsync("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: 6\r\nConnection: close\r\n\r\nsecret"u8.ToArray());
        });
        _proxy.HttpsDecryptionEnabled = true;
        var captured = NextSession();
        var handler = new HttpClientHandler
        {
            Proxy = Proxy,
            ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
            {
                // Trusts only chains that end at this test's root, with no revocation check. A
                // name mismatch is rejected, so the certificate must name 127.0.0.1.
                if (cert is null || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;
                using var chain = new X509Chain();
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(_certs.RootCertificate);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(cert);
            },
        };
        using var client = new HttpClient(handler) { Timeout = Timeout };

        var body = await client.GetStringAsync($"https://127.0.0.1:{port}/secure");

        var s = await captured;
        Assert.Equal("secret", body);
        Assert.Equal(($"https://127.0.0.1:{port}/secure", "html", "secret"), (s.Url, s.TypeLabel, s.ResponseBody));
        await serverTask.WaitAsync(Timeout);
        tlsServer.Stop();
    }

    [Fact]
    public async Task WebSocket_FramesBothWaysAndCloseAreReported()
    {
        var url = Serve(async ctx =>
        {
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[256];
            var received = await ws.ReceiveAsync(buffer, default);
            await ws.SendAsync(Encoding.UTF8.GetBytes("pong:" + Encoding.UTF8.GetString(buffer, 0, received.Count)), WebSocketMessageType.Text, true, default);
            // Waits for the client's close frame, then answers with its own close.
            await ws.ReceiveAsync(buffer, default);
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
            ws.Dispose();
        });
        var messages = new List<WebSocketMessage>();
        var closed = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Messages for both directions can arrive from different threads, so the list is locked.
        _proxy.WebSocketMessageCaptured += (_, e) => { lock (messages) messages.Add(e.msg); };
        _proxy.WebSocketClosed += (_, id) => closed.TrySetResult(id);
        var captured = NextSession();
        using var client = new ClientWebSocket();
        client.Options.Proxy = Proxy;
        using var cts = new CancellationTokenSource(Timeout);

        await client.ConnectAsync(new Uri(url.Replace("http", "ws")), cts.Token);
        await client.SendAsync("ping"u8.ToArray(), WebSocketMessageType.Text, true, cts.Token);
        var buffer = new byte[256];
        var reply = await client.ReceiveAsync(buffer, cts.Token);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token);

        var session = await captured;
        Assert.Equal("pong:ping", Encoding.UTF8.GetString(buffer, 0, reply.Count));
        Assert.True(session.IsWebSocket && session.IsWsConnected);
        Assert.Equal(("ws", 101), (session.TypeLabel, session.StatusCode));
        // The closed event carries the session id, which ties it to the captured upgrade.
        Assert.Equal(session.Id, await closed.Task.WaitAsync(Timeout));
        lock (messages)
        {
            Assert.Contains(messages, m => m is { Direction: WsDirection.Sent, Opcode: WsOpcode.Text, Text: "ping" });
            Assert.Contains(messages, m => m is { Direction: WsDirection.Received, Opcode: WsOpcode.Text, Text: "pong:ping" });
            Assert.Contains(messages, m => m is { Direction: WsDirection.Sent, Opcode: WsOpcode.Close });
        }
    }

    [Fact]
    public async Task UpstreamProxy_CarriesTheRequest()
    {
        var url = Serve(async ctx =>
        {
            await ctx.Response.OutputStream.WriteAsync("via"u8.ToArray());
            ctx.Response.Close();
        });
        var upstream = new HttpProxyServer(_certs);
        upstream.Start(0);
        var seenUpstream = new TaskCompletionSource<HttpSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        upstream.SessionCaptured += (_, s) => seenUpstream.TrySetResult(s);
        // Chains _proxy through a second proxy. Both must capture the same absolute URL.
        _proxy.UpstreamProxy = $"127.0.0.1:{upstream.Port}";
        var captured = NextSession();
        using var client = new HttpClient(new HttpClientHandler { Proxy = Proxy }) { Timeout = Timeout };

        Assert.Equal("via", await client.GetStringAsync(url + "x"));

        Assert.Equal(url + "x", (await seenUpstream.Task.WaitAsync(Timeout)).Url);
        Assert.Equal(url + "x", (await captured).Url);
        upstream.Stop();
    }

    [Fact]
    public void Start_OnTakenPort_ReportsErrorAndStaysStopped()
    {
        var second = new HttpProxyServer(_certs);
        string? error = null;
        second.ErrorOccurred += (_, msg) => error = msg;

        // Start on a port already in use must report the port in its error rather than throw.
        second.Start(_proxy.Port);

        Assert.False(second.IsRunning);
        Assert.Contains(_proxy.Port.ToString(), error);
    }

    [Fact]
    public void InstallAndUninstall_FlipIsCertificateInstalled()
    {
        // Each test has a fresh certificate directory, so its root starts out not installed.
        Assert.False(_certs.IsCertificateInstalled());
        try
        {
            _certs.InstallCertificate();
            Assert.True(_certs.IsCertificateInstalled());
            _certs.UninstallCertificate();
            Assert.False(_certs.IsCertificateInstalled());
        }
        finally
        {
            // Uninstalls again even if an assertion fails, so the root is not left in the store.
            // This relies on a repeated uninstall not throwing.
            _certs.UninstallCertificate();
        }
    }
}
