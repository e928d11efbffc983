/*
 * Backs the settings screen. It reports the app version, checks for and installs updates, and
 * fetches an offline IPv6 database. Update checks go through IUpdateService, and ApplyUpdateInfo
 * copies a found release into the bindable Update properties. A version the user ignores is stored
 * through IAppConfigService, so the silent check skips it and a manual check clears it.
 * DownloadUpdate streams the installer to a temp folder, asks for confirmation on the UI thread,
 * then starts it and shuts the app down. DownloadIpv6Db streams to a side file and moves it over
 * the database only once the whole body has arrived.
 */
using System.Net.Http;
using System.Reflection;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetProbe.App.Views;
using NetProbe.Core.Models;
using NetProbe.Core.Services;

namespace NetProbe.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Source of the database file that DownloadIpv6Db fetches.
    /// </summary>
    private const string Ipv6DbUrl =
        "https://github.com/lionsoul2014/ip2region/raw/master/data/ip2region_v6.xdb";

    private readonly IUpdateService _updateService;
    private readonly IAppConfigService _configService;

    // ---- 版本信息 ----
    [ObservableProperty]
    private bool _hasUpdate;

    [ObservableProperty]
    private string _updateVersion = "";

    [ObservableProperty]
    private string _updateTitle = "";

    [ObservableProperty]
    private string _updateDetail = "";

    [ObservableProperty]
    private string _updateUrl = "";

    /// <summary>
    /// Status text for manual checks and ignores, kept apart from the download progress text.
    /// </summary>
    [ObservableProperty]
    private string _updateStatus = "";

    [ObservableProperty]
    private bool _showUpdateDetail;

    /// <summary>
    /// Stops DownloadUpdate from starting again while a run is in progress; it is cleared once the
    /// file is saved, before the confirmation.
    /// </summary>
    [ObservableProperty]
    private bool _isUpdateDownloading;

    [ObservableProperty]
    private string _updateDownloadProgress = "";

    public string AppVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";

    public string AppName { get; } = "WireAtlas CC";
    public string Author { get; } = "Lin Mo";
    public string HomePageUrl { get; } = "https://author.example/home";

    // ---- IPv6 离线库 ----
    [ObservableProperty]
    private bool _isIpv6DbInstalled;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private string _downloadProgress = "";

    /// <summary>
    /// The database sits next to the executable, and whether it exists here sets IsIpv6DbInstalled.
    /// </summary>
    private static readonly string Ipv6DbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ip2region_v6.xdb");

    public NpcapViewModel Npcap { get; }

    public SettingsViewModel(NpcapViewModel npcap, IUpdateService updateService, IAppConfigService configService)
    {
        Npcap = npcap;
        _updateService = updateService;
        _configService = configService;
        // Checked only once, here; after that only a successful download changes it.
        IsIpv6DbInstalled = File.Exists(Ipv6DbPath);
    }

    /// <summary>
    /// Runs quietly: it sets no status text and does nothing when there is no newer version or the
    /// user ignored that version.
    /// </summary>
    public async Task CheckUpdateSilentAsync()
    {
        var info = await _updateService.CheckAsync(AppVersion);
        if (info is null) return;

        // 已忽略该版本则不弹
        if (_configService.Config.IgnoredUpdateVersion == info.Version) return;

        ApplyUpdateInfo(info);
    }

    /// <summary>
    /// Sets HasUpdate and copies the release fields but never clears them, so earlier values stay
    /// until another update is found.
    /// </summary>
    private void ApplyUpdateInfo(UpdateInfo info)
    {
        HasUpdate = true;
        UpdateVersion = info.Version;
        UpdateTitle = info.Title;
        UpdateDetail = info.Detail;
        UpdateUrl = info.Url;
    }

    [RelayCommand]
    private void OpenHomePage()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(HomePageUrl) { UseShellExecute = true });
        }
        catch { /* ignore */ }
    }

    [RelayCommand]
    private async Task DownloadUpdate()
    {
        // Returns while a download is running or when no update URL is known, for example before
        // any check has found a release.
        if (IsUpdateDownloading || string.IsNullOrEmpty(UpdateUrl))
            return;

        IsUpdateDownloading = true;
        UpdateDownloadProgress = "正在下载...";

        try
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "WireAtlasCC_Update");
            Directory.CreateDirectory(tempDir);
            // Names the file after the last URL path segment; a URL ending in a slash gives an
            // empty name, so a name built from the version is used instead.
            var fileName = Path.GetFileName(new Uri(UpdateUrl).LocalPath);
            if (string.IsNullOrEmpty(fileName))
                fileName = $"WireAtlasCC-{UpdateVersion}-Setup.exe";
            var filePath = Path.Combine(tempDir, fileName);

            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromMinutes(10);

            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
            // streamed with progress instead of being buffered whole.
            using var response = await http.GetAsync(UpdateUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // A value of -1 marks an unknown length, which makes the progress text show megabytes
            // only.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            await using var stream = await response.Content.ReadAsStreamAsync();

            await using var file = File.Create(filePath);
            var buffer = new byte[81_920];
            long downloaded = 0;
            int read;

            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read));
                downloaded += read;
                // For 5242880 of 20971520 bytes this shows 25% (5MB / 20MB); the MB figures use
                // integer division, so anything under 1 MB shows 0MB.
                if (totalBytes > 0)
                    UpdateDownloadProgress = $"下载中... {downloaded * 100 / totalBytes}% ({downloaded / 1024 / 1024}MB / {totalBytes / 1024 / 1024}MB)";
                else
                    UpdateDownloadProgress = $"下载中... {downloaded / 1024 / 1024}MB";
            }

            UpdateDownloadProgress = "下载完成，等待确认安装...";
            // Cleared before the dialog, so a cancelled install leaves the command usable again.
            IsUpdateDownloading = false;

            // 确认弹窗
            var ok = await Application.Current.Dispatcher.InvokeAsync(async () =>
                await MainWindow.Dialog.ShowConfirm("安装更新", $"新版本 {UpdateVersion} 已下载完成。\n\n将关闭当前程序并开始安装，安装完成后会自动重启。"));
            if (!await ok)
            {
                // After a cancel, the installer stays in the temp folder.
                UpdateDownloadProgress = "已取消安装，安装包已保存";
                return;
            }

            // 直接启动安装包，不等待其退出
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = filePath,
                Arguments = "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
                WorkingDirectory = tempDir,
                UseShellExecute = true,
            });

            // Once the installer has started, the app shuts down on the UI thread.
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
        catch (Exception ex)
        {
            // Any failure ends here, including a non-success status from EnsureSuccessStatusCode;
            // the message is shown and the running flag is cleared.
            UpdateDownloadProgress = $"下载失败: {ex.Message}";
            IsUpdateDownloading = false;
        }
    }

    [RelayCommand]
    private void IgnoreUpdate()
    {
        // Saved so that CheckUpdateSilentAsync skips this version on later starts until
        // CheckUpdate clears it.
        _configService.Config.IgnoredUpdateVersion = UpdateVersion;
        _configService.Save();
        HasUpdate = false;
        UpdateStatus = $"已忽略 {UpdateVersion}";
    }

    [RelayCommand]
    private void ToggleUpdateDetail()
    {
        ShowUpdateDetail = !ShowUpdateDetail;
    }

    [RelayCommand]
    private async Task CheckUpdate()
    {
        UpdateStatus = "正在检查更新...";
        var info = await _updateService.CheckAsync(AppVersion);
        if (info is not null)
        {
            // A manual check resets any ignored version, so a release found here will also appear
            // in later silent checks.
            _configService.Config.IgnoredUpdateVersion = null;
            _configService.Save();
            ApplyUpdateInfo(info);
            UpdateStatus = $"发现新版本 {info.Version}";
        }
        else
        {
            // Hides a previously shown update when the check finds nothing.
            HasUpdate = false;
            UpdateStatus = "当前已是最新版本";
        }
    }

    [RelayCommand]
    private async Task DownloadIpv6Db()
    {
        // Uses a flag separate from the update download, so the two downloads do not block each
        // other.
        if (IsDownloading) return;
        IsDownloading = true;
        DownloadProgress = "正在下载 IPv6 数据库...";
        // Writing to a side file means a failed transfer leaves any installed database untouched.
        var tempPath = Ipv6DbPath + ".download";

        try
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromMinutes(5);

            using var response = await http.GetAsync(Ipv6DbUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // With an unknown length, the first message stays as it is, because a percentage needs
            // a total.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            await using var stream = await response.Content.ReadAsStreamAsync();

            await using var file = File.Create(tempPath);
            var buffer = new byte[81_920];
            long downloaded = 0;
            int read;

            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read));
                downloaded += read;
                // For 1024000 of 2048000 bytes this shows 50% (1000KB / 2000KB).
                if (totalBytes > 0)
                    DownloadProgress = $"下载中... {downloaded * 100 / totalBytes}% ({downloaded / 1024}KB / {totalBytes / 1024}KB)";
            }

            // Only a whole download replaces the database.
            await file.DisposeAsync();
            // Overwrites any existing database; the side file has to be closed first, which the
            // DisposeAsync call above does.
            File.Move(tempPath, Ipv6DbPath, true);
            IsIpv6DbInstalled = true;
            // The new database is not loaded while the app runs, so the message asks for a
            // restart.
            DownloadProgress = "下载完成，重启应用后生效";
        }
        catch (Exception ex)
        {
            DownloadProgress = $"下载失败: {ex.Message}";
            // Removes the partial side file and leaves the installed database as it was.
            File.Delete(tempPath);
        }
        finally
        {
            // Cleared after both success and failure.
            IsDownloading = false;
        }
    }
}
