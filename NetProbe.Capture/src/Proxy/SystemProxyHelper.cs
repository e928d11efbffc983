using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace NetProbe.Capture.Proxy;

/// <summary>Sets and restores the WinINet (system) proxy of the current user.</summary>
[SupportedOSPlatform("windows")]
public static class SystemProxyHelper
{
    private const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;
    private static readonly Lock _lock = new();
    /// <summary>
    /// Snapshot taken on the first SetProxy only. Later calls keep it, so RestoreProxy returns to
    /// the state before the first call.
    /// </summary>
    private static (int Enable, string? Server, string? Override)? _saved;

    /// <summary>The proxy that was enabled before ours ("host:port"); null when none or when it was ours.</summary>
    public static string? UpstreamProxy { get; private set; }

    public static void SetProxy(string host, int port)
    {
        var ours = $"{host}:{port}";
        lock (_lock)
        {
            using var key = Registry.CurrentUser.CreateSubKey(SettingsKey, true);
            if (_saved is null)
            {
                // A missing or non-DWORD ProxyEnable counts as disabled.
                var enable = key.GetValue("ProxyEnable") is int e ? e : 0;
                var server = key.GetValue("ProxyServer") as string;
                var previous = enable != 0 ? ParseProxyServer(server) : null;
                // A proxy left over from an earlier run of ours is not chained and is switched off on restore.
                if (previous == ours) (enable, previous) = (0, null);
                _saved = (enable, server, key.GetValue("ProxyOverride") as string);
                UpstreamProxy = previous;
            }
            key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            key.SetValue("ProxyServer", ours);
            // Keeps the user's bypass list. When there is none, "<local>" keeps local names off
            // the proxy.
            key.SetValue("ProxyOverride", string.IsNullOrEmpty(_saved.Value.Override) ? "<local>" : _saved.Value.Override);
        }
        NotifySettingsChanged();
    }

    public static void RestoreProxy()
    {
        lock (_lock)
        {
            // Does nothing unless SetProxy ran since the last restore.
            if (_saved is not { } saved) return;
            using var key = Registry.CurrentUser.CreateSubKey(SettingsKey, true);
            key.SetValue("ProxyEnable", saved.Enable, RegistryValueKind.DWord);
            SetOrDelete(key, "ProxyServer", saved.Server);
            SetOrDelete(key, "ProxyOverride", saved.Override);
            _saved = null;
            UpstreamProxy = null;
        }
        NotifySettingsChanged();
    }

    private static void SetOrDelete(RegistryKey key, string name, string? value)
    {
        // A value that did not exist before is deleted rather than left pointing at us. Passing
        // false keeps a missing value from throwing.
        if (value is null) key.DeleteValue(name, false);
        else key.SetValue(name, value);
    }

    /// <summary>"host:port", "http://host:port" or "http=host:port;https=host:port" → "host:port" (the http entry first).</summary>
    private static string? ParseProxyServer(string? server)
    {
        if (string.IsNullOrWhiteSpace(server)) return null;
        var entries = server.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var pick = entries.FirstOrDefault(e => !e.Contains('='))
            ?? entries.FirstOrDefault(e => e.StartsWith("http=", StringComparison.OrdinalIgnoreCase))?[5..]
            ?? entries.FirstOrDefault(e => e.StartsWith("https=", StringComparison.OrdinalIgnoreCase))?[6..];
        if (pick is null) return null;
        var scheme = pick.IndexOf("://", StringComparison.Ordinal);
        return (scheme >= 0 ? pick[(scheme + 3)..] : pick).TrimEnd('/');
    }

    private static void NotifySettingsChanged()
    {
        // The settings-changed then refresh calls make running WinINet clients reload the registry
        // values. Failures are ignored.
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
}
