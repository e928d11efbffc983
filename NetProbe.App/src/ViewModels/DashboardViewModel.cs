/*
 * Drives a network dashboard: host and adapter details, live upload and download speed charts, and
 * CPU, memory, connection and process counts. The constructor builds two line series bound to
 * point collections, plus both axes, then queues InitializeAsync on the dispatcher.
 * InitializeAsync loads the adapters and picks one; setting SelectedAdapter runs
 * OnSelectedAdapterChanged, which restarts speed sampling for that adapter, and resource sampling
 * starts every two seconds. Every service event is moved onto the dispatcher thread before it
 * touches bound state. Chart x values are seconds since _chartStartTime, and the labelers turn
 * them back into clock times.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using NetProbe.App.Helpers;
using NetProbe.Capture.Network;
using NetProbe.Core.Helpers;
using NetProbe.Core.Models;
using NetProbe.Core.Services;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace NetProbe.App.ViewModels;

public partial class DashboardViewModel : ObservableObject, IDisposable
{
    private readonly INetworkInfoService _networkInfo;
    private readonly ISpeedMonitorService _speedMonitor;
    private readonly ISystemResourceService _systemResource;
    private readonly IExternalIpService _externalIp;
    private readonly IIpGeoService _ipGeo;
    /// <summary>
    /// This is the dispatcher of whichever thread builds the view model, and every event handler
    /// and theme change runs its work through it.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    [ObservableProperty]
    private string _machineName = "-";

    [ObservableProperty]
    private string _osVersion = "-";

    [ObservableProperty]
    private string _userName = "-";

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private string _cpuName = "-";

    [ObservableProperty]
    private string _memoryInfo = "-";

    [ObservableProperty]
    private string _gpuName = "-";

    [ObservableProperty]
    private string _adapterDesc = "";

    [ObservableProperty]
    private string _adapterSpeed = "";

    public ObservableCollection<NetworkAdapterInfo> Adapters { get; } = [];

    /// <summary>
    /// Assigning this runs the generated OnSelectedAdapterChanged hook, which reloads addresses and
    /// restarts speed monitoring.
    /// </summary>
    [ObservableProperty]
    private NetworkAdapterInfo _selectedAdapter;

    [ObservableProperty]
    private string _ipv4Address = "-";

    [ObservableProperty]
    private string _ipv6Address = "-";

    [ObservableProperty]
    private string _gateway = "-";

    [ObservableProperty]
    private string _macAddress = "-";

    [ObservableProperty]
    private string _dnsServer = "-";

    [ObservableProperty]
    private string _externalIpAddr = "-";

    [ObservableProperty]
    private string _externalIpGeo = "";

    [ObservableProperty]
    private string _networkType = "-";

    [ObservableProperty]
    private string _uploadSpeed = "0 B/s";

    [ObservableProperty]
    private string _downloadSpeed = "0 B/s";

    [ObservableProperty]
    private double _cpuUsage;

    [ObservableProperty]
    private double _memoryUsage;

    [ObservableProperty]
    private int _connectionCount;

    [ObservableProperty]
    private int _processCount;

    /// <summary>
    /// X is seconds since _chartStartTime and Y is bytes per second; OnSpeedUpdated caps each
    /// collection at 120 points.
    /// </summary>
    public ObservableCollection<ObservablePoint> UploadPoints { get; } = new();
    public ObservableCollection<ObservablePoint> DownloadPoints { get; } = new();

    /// <summary>
    /// Series[0] is download and Series[1] is upload; OnThemeChanged depends on this index order.
    /// </summary>
    public ISeries[] Series { get; }
    public Axis[] XAxes { get; }
    public Axis[] YAxes { get; }

    private const int ChartWindowSeconds = 60;
    /// <summary>
    /// Origin of the x coordinates, reset on each adapter change; labelers read it when drawing, so
    /// labels follow the current origin.
    /// </summary>
    private DateTime _chartStartTime = DateTime.Now;

    public DashboardViewModel(INetworkInfoService networkInfo, ISpeedMonitorService speedMonitor, ISystemResourceService systemResource, IExternalIpService externalIp, IIpGeoService ipGeo)
    {
        _networkInfo = networkInfo;
        _speedMonitor = speedMonitor;
        _systemResource = systemResource;
        _externalIp = externalIp;
        _ipGeo = ipGeo;
        _dispatcher = Dispatcher.CurrentDispatcher;

        Series =
        [
            new LineSeries<ObservablePoint>
            {
                // Values is bound to the observable collection, so adding or removing points
                // updates the chart without reassigning.
                Values = DownloadPoints,
                Name = "下载",
                GeometrySize = 0,
                Stroke = new SolidColorPaint(ThemeHelper.SuccessColor) { StrokeThickness = 2 },
                Fill = new SolidColorPaint(ThemeHelper.SuccessColor.WithAlpha(48)),
                LineSmoothness = 0.3,
                AnimationsSpeed = TimeSpan.FromMilliseconds(100),
                YToolTipLabelFormatter = p => FormatYAxisLabel(p.Coordinate.PrimaryValue),
                XToolTipLabelFormatter = p => _chartStartTime.AddSeconds(p.Coordinate.SecondaryValue).ToString("HH:mm:ss")
            },
            new LineSeries<ObservablePoint>
            {
                Values = UploadPoints,
                Name = "上传",
                GeometrySize = 0,
                Stroke = new SolidColorPaint(ThemeHelper.AccentColor) { StrokeThickness = 2 },
                Fill = new SolidColorPaint(ThemeHelper.AccentColor.WithAlpha(32)),
                LineSmoothness = 0.3,
                AnimationsSpeed = TimeSpan.FromMilliseconds(100),
                YToolTipLabelFormatter = p => FormatYAxisLabel(p.Coordinate.PrimaryValue),
                XToolTipLabelFormatter = p => _chartStartTime.AddSeconds(p.Coordinate.SecondaryValue).ToString("HH:mm:ss")
            }
        ];

        XAxes =
        [
            new Axis
            {
                // Starts on a 0 to 60 second window; MinStep keeps labels at least 10 seconds
                // apart.
                LabelsPaint = new SolidColorPaint(ThemeHelper.AxisLabelColor) { StrokeThickness = 0 },
                SeparatorsPaint = new SolidColorPaint(ThemeHelper.AxisSeparatorColor) { StrokeThickness = 1 },
                ShowSeparatorLines = true,
                Labeler = value => _chartStartTime.AddSeconds(value).ToString("HH:mm:ss"),
                LabelsRotation = 0,
                MinStep = 10,
                MinLimit = 0,
                MaxLimit = ChartWindowSeconds,
            }
        ];

        YAxes =
        [
            new Axis
            {
                // Only the lower limit is fixed at zero, so the top scales with the data.
                Position = LiveChartsCore.Measure.AxisPosition.Start,
                LabelsPaint = new SolidColorPaint(ThemeHelper.AxisLabelColor) { StrokeThickness = 0 },
                SeparatorsPaint = new SolidColorPaint(ThemeHelper.AxisSeparatorColor) { StrokeThickness = 1 },
                MinLimit = 0,
                ShowSeparatorLines = true,
                Labeler = FormatYAxisLabel
            }
        ];

        // Background priority defers loading until higher-priority dispatcher work is done, so the
        // constructor returns before the services are queried.
        _dispatcher.InvokeAsync(InitializeAsync, DispatcherPriority.Background);

        // Static event subscription; Dispose removes it, otherwise the static event would keep
        // this instance reachable.
        App.ThemeChanged += OnThemeChanged;
    }

    /// <summary>
    /// Rebuilds every chart paint from the current ThemeHelper colors, first disposing the old
    /// paints where they implement IDisposable. The bool argument is ignored.
    /// </summary>
    private void OnThemeChanged(bool _)
    {
        _dispatcher.InvokeAsync(() =>
        {
            if (Series[0] is LineSeries<ObservablePoint> down)
            {
                (down.Stroke as IDisposable)?.Dispose();
                (down.Fill as IDisposable)?.Dispose();
                down.Stroke = new SolidColorPaint(ThemeHelper.SuccessColor) { StrokeThickness = 2 };
                down.Fill = new SolidColorPaint(ThemeHelper.SuccessColor.WithAlpha(48));
            }
            if (Series[1] is LineSeries<ObservablePoint> up)
            {
                (up.Stroke as IDisposable)?.Dispose();
                (up.Fill as IDisposable)?.Dispose();
                up.Stroke = new SolidColorPaint(ThemeHelper.AccentColor) { StrokeThickness = 2 };
                up.Fill = new SolidColorPaint(ThemeHelper.AccentColor.WithAlpha(32));
            }
            (XAxes[0].LabelsPaint as IDisposable)?.Dispose();
            (XAxes[0].SeparatorsPaint as IDisposable)?.Dispose();
            (YAxes[0].LabelsPaint as IDisposable)?.Dispose();
            (YAxes[0].SeparatorsPaint as IDisposable)?.Dispose();
            XAxes[0].LabelsPaint = new SolidColorPaint(ThemeHelper.AxisLabelColor) { StrokeThickness = 0 };
            XAxes[0].SeparatorsPaint = new SolidColorPaint(ThemeHelper.AxisSeparatorColor) { StrokeThickness = 1 };
            YAxes[0].LabelsPaint = new SolidColorPaint(ThemeHelper.AxisLabelColor) { StrokeThickness = 0 };
            YAxes[0].SeparatorsPaint = new SolidColorPaint(ThemeHelper.AxisSeparatorColor) { StrokeThickness = 1 };
        });
    }

    /// <summary>
    /// 1572864 gives "1.5 MB/s", 2048 gives "2 KB/s", 500 gives "500 B/s", and zero or negative
    /// values give "0".
    /// </summary>
    private static string FormatYAxisLabel(double value) => value >= 1048576 ? $"{value / 1048576.0:F1} MB/s" :
           value >= 1024 ? $"{value / 1024.0:F0} KB/s" :
           value > 0 ? $"{value:F0} B/s" : "0";

    /// <summary>
    /// Runs on the dispatcher thread. If no adapter matches the host's active name and none is up,
    /// SelectedAdapter stays null and speed monitoring never starts.
    /// </summary>
    private async void InitializeAsync()
    {
        foreach (var adapter in _networkInfo.GetAdapters())
            Adapters.Add(adapter);

        var host = _networkInfo.GetHostInfo();

        // This assignment runs OnSelectedAdapterChanged before the host fields below are set, so
        // IsConnected is first the adapter's IsUp and then is overwritten by host.IsConnected.
        SelectedAdapter = Adapters.FirstOrDefault(a => a.Name == host.ActiveAdapterName)
                          ?? Adapters.FirstOrDefault(a => a.IsUp);

        MachineName = host.MachineName;
        OsVersion = host.OsVersion;
        UserName = host.UserName;
        IsConnected = host.IsConnected;
        CpuName = host.CpuName;
        MemoryInfo = host.MemoryInfo;
        GpuName = host.GpuName;
        AdapterDesc = host.AdapterDesc;
        AdapterSpeed = host.AdapterSpeed;

        // Not awaited, so the resource monitor starts while the IP lookup is still pending.
        RefreshExternalIpAsync();

        // Subscribing before Start ensures the first snapshot has a handler.
        _systemResource.ResourceUpdated += OnResourceUpdated;
        _systemResource.Start(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// A result of "-" counts as no address, so the geo lookup is skipped and ExternalIpGeo keeps
    /// its previous text.
    /// </summary>
    private async Task RefreshExternalIpAsync()
    {
        var ip = await _externalIp.GetExternalIpAsync();
        ExternalIpAddr = ip;
        if (ip != "-" && _ipGeo.IsAvailable)
            ExternalIpGeo = _ipGeo.Lookup(ip);
    }

    /// <summary>
    /// Marshaled to the dispatcher because the point collections feed the chart and the speed
    /// strings are bound properties.
    /// </summary>
    private void OnSpeedUpdated(object? sender, SpeedDataPoint point)
    {
        _dispatcher.InvokeAsync(() =>
        {
            UploadSpeed = UnitConverter.FormatSpeedString(point.UploadBytesPerSec);
            DownloadSpeed = UnitConverter.FormatSpeedString(point.DownloadBytesPerSec);

            // A sample 75 seconds after the start gives x = 75, which is over 60, so the window
            // slides to 15..75.
            var x = (point.Timestamp - _chartStartTime).TotalSeconds;
            UploadPoints.Add(new ObservablePoint(x, point.UploadBytesPerSec));
            DownloadPoints.Add(new ObservablePoint(x, point.DownloadBytesPerSec));

            if (x > ChartWindowSeconds)
            {
                XAxes[0].MinLimit = x - ChartWindowSeconds;
                XAxes[0].MaxLimit = x;
            }

            // At the one-second interval set in OnSelectedAdapterChanged, 120 points cover about
            // twice the visible window; the oldest points are trimmed first.
            while (UploadPoints.Count > 120)
                UploadPoints.RemoveAt(0);
            while (DownloadPoints.Count > 120)
                DownloadPoints.RemoveAt(0);
        });
    }

    /// <summary>
    /// Snapshots arrive on the two-second interval given to Start in InitializeAsync; values are
    /// copied onto the dispatcher thread.
    /// </summary>
    private void OnResourceUpdated(object? sender, SystemResourceSnapshot snapshot)
    {
        _dispatcher.InvokeAsync(() =>
        {
            CpuUsage = snapshot.CpuUsagePercent;
            MemoryUsage = snapshot.MemoryUsagePercent;
            ConnectionCount = snapshot.ActiveConnectionCount;
            ProcessCount = snapshot.ProcessCount;
        });
    }

    /// <summary>
    /// On null the previous addresses stay on screen and monitoring is left unchanged.
    /// </summary>
    partial void OnSelectedAdapterChanged(NetworkAdapterInfo value)
    {
        if (value == null) return;

        var netInfo = _networkInfo.GetNetworkInfo(value.Id);
        Ipv4Address = netInfo.IPv4Address;
        Ipv6Address = netInfo.IPv6Address;
        Gateway = netInfo.Gateway;
        MacAddress = netInfo.MacAddress;
        DnsServer = netInfo.DnsServer;
        NetworkType = netInfo.NetworkType;
        IsConnected = value.IsUp;

        // Removing the handler before adding it again stops double subscription when Refresh calls
        // this repeatedly. The chart is reset while no handler is attached, so the new adapter's
        // samples start on a fresh timeline.
        _speedMonitor.SpeedUpdated -= OnSpeedUpdated;
        _speedMonitor.Stop();
        UploadPoints.Clear();
        DownloadPoints.Clear();
        // New origin, so the first sample for this adapter lands near x = 0.
        _chartStartTime = DateTime.Now;
        XAxes[0].MinLimit = 0;
        XAxes[0].MaxLimit = ChartWindowSeconds;
        UploadSpeed = "0 B/s";
        DownloadSpeed = "0 B/s";
        _speedMonitor.SpeedUpdated += OnSpeedUpdated;
        _speedMonitor.Start(value.Id, TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Generates RefreshCommand. The adapter handler is called directly because assigning the same
    /// SelectedAdapter would not raise a change, so this also clears the chart and restarts
    /// sampling.
    /// </summary>
    [RelayCommand]
    private void Refresh()
    {
        var host = _networkInfo.GetHostInfo();
        MachineName = host.MachineName;
        OsVersion = host.OsVersion;
        UserName = host.UserName;
        IsConnected = host.IsConnected;
        CpuName = host.CpuName;
        MemoryInfo = host.MemoryInfo;
        GpuName = host.GpuName;
        AdapterDesc = host.AdapterDesc;
        AdapterSpeed = host.AdapterSpeed;
        if (SelectedAdapter != null)
            OnSelectedAdapterChanged(SelectedAdapter);

        RefreshExternalIpAsync();
    }

    /// <summary>
    /// Removes all three subscriptions, then disposes both injected monitoring services, so those
    /// instances cannot be used by anything else afterwards.
    /// </summary>
    public void Dispose()
    {
        App.ThemeChanged -= OnThemeChanged;
        _speedMonitor.SpeedUpdated -= OnSpeedUpdated;
        _systemResource.ResourceUpdated -= OnResourceUpdated;
        _speedMonitor.Dispose();
        _systemResource.Dispose();
        GC.SuppressFinalize(this);
    }
}
