using System.Diagnostics;
using System.Text.RegularExpressions;
using SharpPcap;

namespace NetProbe.Core.Services;

public partial class NpcapService : INpcapService
{
    private readonly string _installerUrl;

    public NpcapService(string installerUrl = "https://npcap.com/dist/npcap-1.79.exe") => _installerUrl = installerUrl;

    public bool IsInstalled => LibraryVersion() is not null;

    /// <summary>"1.79" from "Npcap version 1.79, based on libpcap version 1.10.4"; libpcap's own number elsewhere.</summary>
    public string? InstalledVersion => LibraryVersion() is { } text
        ? VersionNumber().Match(text) is { Success: true } m ? m.Groups[1].Value : text
        : null;

    private static string? LibraryVersion()
    {
        try
        {
            // SharpPcap answers this sentence instead of throwing when the library is missing.
            var version = Pcap.Version;
            return version.StartsWith("Pcap version can't be identified", StringComparison.Ordinal) ? null : version;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or TypeInitializationException
                                       or BadImageFormatException)
        {
            return null;
        }
    }

    [GeneratedRegex(@"version (\d+(?:\.\d+)*)")]
    private static partial Regex VersionNumber();

    public async Task InstallAsync(Action<string>? onProgress = null, CancellationToken ct = default)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(_installerUrl).LocalPath));
            onProgress?.Invoke("正在下载 Npcap 安装包...");
            await DownloadAsync(path, onProgress, ct);

            onProgress?.Invoke("正在运行 Npcap 安装程序，请在安装向导中完成安装...");
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" })
                                ?? throw new InvalidOperationException("无法启动 Npcap 安装程序");
            await process.WaitForExitAsync(ct);
            onProgress?.Invoke(process.ExitCode == 0 ? "Npcap 安装完成" : $"Npcap 安装未完成 (退出代码 {process.ExitCode})");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Includes the user declining the elevation prompt.
            onProgress?.Invoke($"Npcap 安装失败: {ex.Message}");
        }
    }

    private async Task DownloadAsync(string path, Action<string>? onProgress, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        using var response = await http.GetAsync(_installerUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength ?? -1L;
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        await using var file = File.Create(path);
        var buffer = new byte[81_920];
        long downloaded = 0;
        var lastText = "";
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), ct);
            downloaded += read;
            var text = total > 0
                ? $"下载中... {downloaded * 100 / total}% ({downloaded / 1048576}MB / {total / 1048576}MB)"
                : $"下载中... {downloaded / 1048576}MB";
            if (text != lastText) onProgress?.Invoke(lastText = text);
        }
    }
}
