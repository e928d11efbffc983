/*
 * Drives a route-quality monitor screen. The user picks a target from a preset list built from the
 * detected gateway, two fixed hosts and saved custom entries. Starting runs the injected engine
 * with the chosen interval and hop limit. Each completed round is marshalled onto the captured
 * dispatcher, where it refreshes the hop rows, the target summary line and the chart for the
 * selected hop. Chart X values are sample indices that the axis and tooltips turn into clock times
 * through _chartStartTime. Settings go back through the config service whenever the target list or
 * interval changes, and Dispose must be called to drop the theme subscription and stop the engine.
 */
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using NetProbe.App.Helpers;
using NetProbe.Capture.Quality;
using NetProbe.Core.Models;
using NetProbe.Core.Services;

namespace NetProbe.App.ViewModels;

public partial class QualityViewModel : ObservableObject, IDisposable
{
    private readonly IMtrEngine _mtr;
    private readonly IAppConfigService _config;
    /// <summary>
    /// Captured in the constructor, so the view model must be created on the UI thread for the
    /// later InvokeAsync calls to land there.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// X coordinate given to the next chart point; it only grows until ResetStats or SelectHop sets
    /// it back to 0.
    /// </summary>
    private int _chartPointIndex;
    /// <summary>
    /// True only while LoadSettings assigns IntervalSeconds, so OnIntervalSecondsChanged neither
    /// saves nor restarts during loading.
    /// </summary>
    private bool _loadingSettings;
    /// <summary>
    /// Clock time of X index 0; labels compute start + index * IntervalSeconds, so index 30 at a 2
    /// s interval shows start + 60 s.
    /// </summary>
    private DateTime _chartStartTime = DateTime.Now;
    /// <summary>
    /// Each point collection is trimmed separately to this count by dropping its oldest points.
    /// </summary>
    private const int MaxChartPoints = 300;
    /// <summary>
    /// Width of the visible X range; once the index passes it, the range slides so that at index 60
    /// it shows 10..60.
    /// </summary>
    private const int ChartWindowPoints = 50;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private string _targetText = "";

    [ObservableProperty]
    private string _newTargetInput = "";

    [ObservableProperty]
    private int _intervalSeconds = 1;

    [ObservableProperty]
    private int _maxHops = 30;

    [ObservableProperty]
    private int _roundCount;

    /// <summary>
    /// -1 means no hop is selected, and OnRoundCompleted then leaves the chart alone.
    /// </summary>
    [ObservableProperty]
    private int _selectedHopIndex = -1;

    [ObservableProperty]
    private string _selectedHopLabel = "";

    [ObservableProperty]
    private string _chartTooltipText = "";

    [ObservableProperty]
    private string _targetInfoText = "";

    public ObservableCollection<string> PresetTargets { get; } = [];
    public ObservableCollection<HopRow> HopRows { get; } = [];

    /// <summary>Time-series for the selected hop.</summary>
    public ObservableCollection<ObservablePoint> LatencyPoints { get; } = [];
    public ObservableCollection<ObservablePoint> LossPoints { get; } = [];

    public int[] IntervalOptions { get; } = [1, 2, 5];

    // Line + scatter series and axes
    public ISeries[] Series { get; }
    public Axis[] XAxes { get; }
    public Axis[] YAxes { get; }
    public ICartesianAxis[] TooltipAxes => XAxes;

    public QualityViewModel(IMtrEngine mtr, IAppConfigService config)
    {
        _mtr = mtr;
        _config = config;
        _dispatcher = Dispatcher.CurrentDispatcher;

        // Latency line series with time tooltip
        Series =
        [
            new LineSeries<ObservablePoint>
            {
                Values = LatencyPoints,
                Name = "延迟 (ms)",
                Stroke = new SolidColorPaint(ThemeHelper.AccentColor) { StrokeThickness = 2 },
                Fill = new SolidColorPaint(ThemeHelper.AccentColor.WithAlpha(32)),
                GeometrySize = 3,
                GeometryStroke = new SolidColorPaint(ThemeHelper.AccentColor) { StrokeThickness = 1 },
                GeometryFill = new SolidColorPaint(ThemeHelper.AccentColor),
                LineSmoothness = 0.3,
                AnimationsSpeed = TimeSpan.FromMilliseconds(100),
                YToolTipLabelFormatter = point => $"{point.Coordinate.PrimaryValue:F1}ms",
                XToolTipLabelFormatter = point => _chartStartTime.AddSeconds(point.Coordinate.SecondaryValue * IntervalSeconds).ToString("HH:mm:ss"),
            },
            // Loss scatter series
            new ScatterSeries<ObservablePoint>
            {
                Values = LossPoints,
                Name = "丢包",
                Stroke = new SolidColorPaint(ThemeHelper.ErrorColor) { StrokeThickness = 2 },
                Fill = new SolidColorPaint(ThemeHelper.ErrorColor),
                GeometrySize = 8,
                AnimationsSpeed = TimeSpan.FromMilliseconds(100),
                YToolTipLabelFormatter = _ => "丢包",
                XToolTipLabelFormatter = point => _chartStartTime.AddSeconds(point.Coordinate.SecondaryValue * IntervalSeconds).ToString("HH:mm:ss"),
            },
        ];

        XAxes =
        [
            new Axis
            {
                LabelsPaint = new SolidColorPaint(ThemeHelper.AxisLabelColor) { StrokeThickness = 0 },
                SeparatorsPaint = new SolidColorPaint(ThemeHelper.AxisSeparatorColor) { StrokeThickness = 1 },
                ShowSeparatorLines = true,
                Labeler = value => _chartStartTime.AddSeconds(value * IntervalSeconds).ToString("HH:mm:ss"),
                LabelsRotation = 0,
                MinStep = 10,
                MinLimit = 0,
                MaxLimit = ChartWindowPoints
            },
        ];
        YAxes =
        [
            new Axis
            {
                Position = LiveChartsCore.Measure.AxisPosition.Start,
                LabelsPaint = new SolidColorPaint(ThemeHelper.AxisLabelColor) { StrokeThickness = 0 },
                SeparatorsPaint = new SolidColorPaint(ThemeHelper.AxisSeparatorColor) { StrokeThickness = 1 },
                MinLimit = 0,
                ShowSeparatorLines = true,
                Labeler = v => v >= 0 ? $"{v:F0}ms" : ""
            },
        ];

        // Runs after Series and the axes exist, though loading does not touch them.
        LoadSettings();
        App.ThemeChanged += OnThemeChanged;
    }

    private void OnThemeChanged(bool _)
    {
        // The paint swap is queued on the dispatcher. Each old paint is disposed before a new one
        // built from the current ThemeHelper colours replaces it. The type checks rely on the
        // constructor's order: line series first, scatter second.
        _dispatcher.InvokeAsync(() =>
        {
            if (Series[0] is LineSeries<ObservablePoint> latencySeries)
            {
                (latencySeries.Stroke as IDisposable)?.Dispose();
                (latencySeries.Fill as IDisposable)?.Dispose();
                (latencySeries.GeometryStroke as IDisposable)?.Dispose();
                (latencySeries.GeometryFill as IDisposable)?.Dispose();

                latencySeries.Stroke = new SolidColorPaint(ThemeHelper.AccentColor) { StrokeThickness = 2 };
                latencySeries.Fill = new SolidColorPaint(ThemeHelper.AccentColor.WithAlpha(32));
                latencySeries.GeometryStroke = new SolidColorPaint(ThemeHelper.AccentColor) { StrokeThickness = 1 };
                latencySeries.GeometryFill = new SolidColorPaint(ThemeHelper.AccentColor);
            }

            if (Series[1] is ScatterSeries<ObservablePoint> lossSeries)
            {
                (lossSeries.Stroke as IDisposable)?.Dispose();
                (lossSeries.Fill as IDisposable)?.Dispose();
                lossSeries.Stroke = new SolidColorPaint(ThemeHelper.ErrorColor) { StrokeThickness = 2 };
                lossSeries.Fill = new SolidColorPaint(ThemeHelper.ErrorColor);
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

    private void LoadSettings()
    {
        var cfg = _config.Config;
        _loadingSettings = true;
        // A non-positive stored interval falls back to 1 s and a non-positive hop limit to 30.
        IntervalSeconds = cfg.QualityIntervalSeconds > 0 ? cfg.QualityIntervalSeconds : 1;
        _loadingSettings = false;
        MaxHops = cfg.QualityMaxHops > 0 ? cfg.QualityMaxHops : 30;

        // Build preset list: gateway + public DNS
        PresetTargets.Clear();
        try
        {
            var gw = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType is
                        NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address.ToString())
                .FirstOrDefault(a => a != "0.0.0.0");
            if (!string.IsNullOrEmpty(gw))
                PresetTargets.Add(gw);
        }
        catch { }
        PresetTargets.Add("8.8.8.8");
        PresetTargets.Add("baidu.com");

        // Add previously saved custom targets
        foreach (var custom in cfg.QualityCustomTargets)
            if (!PresetTargets.Contains(custom))
                PresetTargets.Add(custom);

        // Restore last used target
        var last = cfg.QualityTarget;
        if (!string.IsNullOrEmpty(last))
        {
            if (!PresetTargets.Contains(last))
                PresetTargets.Add(last);
            TargetText = last;
        }
        else
        {
            TargetText = PresetTargets.Count > 1 ? PresetTargets[1] : "8.8.8.8";
        }
    }

    private void SaveSettings()
    {
        var cfg = _config.Config;
        cfg.QualityTarget = TargetText;
        cfg.QualityIntervalSeconds = IntervalSeconds;
        cfg.QualityMaxHops = MaxHops;
        // Custom targets are whatever remains after the two fixed hosts and the gateway are
        // removed. The gateway is looked up again for each entry, across all up interfaces, and an
        // entry is kept if the lookup throws. The current target is stored separately in
        // QualityTarget.
        cfg.QualityCustomTargets =
        [
            ..PresetTargets.Where(t => t != "8.8.8.8" && t != "baidu.com")
            .Where(t =>
            {
                // exclude gateway (auto-detected)
                try
                {
                    var gw = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up)
                        .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                        .Select(g => g.Address.ToString())
                        .FirstOrDefault(a => a != "0.0.0.0");
                    return t != gw;
                }
                catch { return true; }
            })
        ];
        _config.Save();
    }

    /// <summary>
    /// Generated change hook. A running session is stopped and started again so the engine uses the
    /// new interval, and StartMtr also clears the collected stats.
    /// </summary>
    partial void OnIntervalSecondsChanged(int value)
    {
        if (_loadingSettings)
            return;
        SaveSettings();
        if (IsRunning)
        {
            StopMtr();
            StartMtr();
        }
    }

    [RelayCommand]
    private void ToggleRunning()
    {
        if (IsRunning)
            StopMtr();
        else
            StartMtr();
    }

    [RelayCommand]
    private void ResetStats()
    {
        // Clears the engine's accumulated state as well as the UI copies. Restarting the start
        // time and index keeps the labels lined up with the new samples.
        _mtr.Reset();
        HopRows.Clear();
        LatencyPoints.Clear();
        LossPoints.Clear();
        RoundCount = 0;
        _chartPointIndex = 0;
        _chartStartTime = DateTime.Now;
        XAxes[0].MinLimit = 0;
        XAxes[0].MaxLimit = ChartWindowPoints;
        SelectedHopIndex = -1;
        SelectedHopLabel = "";
        ChartTooltipText = "";
        TargetInfoText = "";
    }

    [RelayCommand]
    private void AddCustomTarget()
    {
        var input = NewTargetInput.Trim();
        // Blank or already-listed input is ignored. A new entry becomes the current target and is
        // persisted at once.
        if (string.IsNullOrEmpty(input) || PresetTargets.Contains(input))
            return;
        PresetTargets.Add(input);
        TargetText = input;
        NewTargetInput = "";
        SaveSettings();
    }

    [RelayCommand]
    private void RemovePresetTarget(string? target)
    {
        if (string.IsNullOrEmpty(target) || !PresetTargets.Contains(target))
            return;
        PresetTargets.Remove(target);
        // Removing the current target switches to the first remaining entry. If the list becomes
        // empty, TargetText keeps the removed value.
        if (TargetText == target && PresetTargets.Count > 0)
            TargetText = PresetTargets[0];
        SaveSettings();
    }

    private void StartMtr()
    {
        // A blank target makes Start a no-op and IsRunning stays false.
        var target = TargetText.Trim();
        if (string.IsNullOrEmpty(target))
            return;

        SaveSettings();
        // Resetting before subscribing means the first round lands on empty rows at chart index 0.
        ResetStats();
        // Subscribing before Start means a round raised as soon as the engine starts is not
        // missed. Because StopMtr unsubscribes, each start leaves exactly one handler attached.
        _mtr.RoundCompleted += OnRoundCompleted;
        _mtr.Start(target, TimeSpan.FromSeconds(IntervalSeconds), MaxHops);
        IsRunning = true;
    }

    private void StopMtr()
    {
        // Unsubscribing first stops new rounds reaching the UI, but callbacks already queued on
        // the dispatcher can still run after Stop.
        _mtr.RoundCompleted -= OnRoundCompleted;
        _mtr.Stop();
        IsRunning = false;
    }

    private void OnRoundCompleted(object? sender, IReadOnlyList<RouteHop> hops)
    {
        // The event may arrive off the UI thread, so all collection and property updates are
        // queued through InvokeAsync.
        _dispatcher.InvokeAsync(() =>
        {
            RoundCount++;
            for (var i = 0; i < hops.Count; i++)
            {
                // Rows are matched by position and updated in place, so existing HopRow objects
                // and their IsSelected state survive across rounds.
                if (i < HopRows.Count)
                {
                    HopRows[i].Hop = hops[i];
                }
                else
                {
                    HopRows.Add(new HopRow(hops[i]));
                }
            }

            // Remove extra rows if hops decreased
            while (HopRows.Count > hops.Count)
                HopRows.RemoveAt(HopRows.Count - 1);

            // Show target info: name (resolved IP + hostname + geo)
            var targetHop = hops.LastOrDefault(h => h.IsTarget) ?? hops.LastOrDefault();
            // Prefers the last hop flagged as the target, then the last hop. An address of "???"
            // leaves the previous summary text unchanged.
            if (targetHop != null && targetHop.Address != "???")
            {
                var info = "目标: " + TargetText + " → " + targetHop.Address;
                if (!string.IsNullOrEmpty(targetHop.Hostname))
                    info += " (" + targetHop.Hostname + ")";
                if (!string.IsNullOrEmpty(targetHop.Geo))
                    info += "  [" + targetHop.Geo + "]";
                // A negative AvgMs means no average is available, so the latency part is omitted.
                if (targetHop.AvgMs >= 0)
                    info += $"  延迟: {targetHop.AvgMs:F1}ms";
                info += $"  丢包: {targetHop.LossPercent:F1}%";
                TargetInfoText = info;
            }

            // Update chart for selected hop
            if (SelectedHopIndex >= 0 && SelectedHopIndex < hops.Count)
                UpdateChartForHop(hops[SelectedHopIndex]);
        });
    }

    [RelayCommand]
    private void SelectHop(HopRow row)
    {
        // A null row is ignored and the current selection stays.
        if (row == null)
            return;

        foreach (var r in HopRows)
            r.IsSelected = false;
        row.IsSelected = true;
        SelectedHopIndex = HopRows.IndexOf(row);
        SelectedHopLabel = $"跳 {row.Hop.Hop}: {row.Hop.Address}";
        if (!string.IsNullOrEmpty(row.Hop.Hostname))
            SelectedHopLabel += " (" + row.Hop.Hostname + ")";

        // Load existing samples into chart
        LatencyPoints.Clear();
        LossPoints.Clear();
        // Back-dates the start so the loaded samples end at now. For example, 20 samples at a 2 s
        // interval give a start 40 s ago.
        _chartStartTime = DateTime.Now.AddSeconds(-row.Hop.RecentLatencies.Count * IntervalSeconds);
        _chartPointIndex = 0;
        XAxes[0].MinLimit = 0;
        XAxes[0].MaxLimit = ChartWindowPoints;
        // A negative latency marks a lost probe and is drawn as a scatter point at y 0 on the loss
        // series.
        foreach (var ms in row.Hop.RecentLatencies)
        {
            if (ms >= 0)
                LatencyPoints.Add(new ObservablePoint(_chartPointIndex, ms));
            else
                LossPoints.Add(new ObservablePoint(_chartPointIndex, 0));
            _chartPointIndex++;
        }

        // A jitter of zero or less, or a negative average, is shown as "-".
        ChartTooltipText = $"丢包: {row.Hop.LossPercent:F1}%  平均: {(row.Hop.AvgMs >= 0 ? $"{row.Hop.AvgMs:F1}ms" : "-")}  抖动: {(row.Hop.Jitter > 0 ? $"{row.Hop.Jitter:F1}ms" : "-")}";
    }

    private void UpdateChartForHop(RouteHop hop)
    {
        // Only the newest sample is appended, so each round is treated as adding exactly one
        // sample to RecentLatencies.
        var latest = hop.RecentLatencies;
        if (latest.Count == 0)
            return;

        var val = latest[^1];
        if (val >= 0)
            LatencyPoints.Add(new ObservablePoint(_chartPointIndex, val));
        else
            LossPoints.Add(new ObservablePoint(_chartPointIndex, 0));

        _chartPointIndex++;

        // Update X axis sliding window
        if (_chartPointIndex > ChartWindowPoints)
        {
            XAxes[0].MinLimit = _chartPointIndex - ChartWindowPoints;
            XAxes[0].MaxLimit = _chartPointIndex;
        }

        // Trimming by count happens after appending, so each series holds at most 300 points.
        while (LatencyPoints.Count > MaxChartPoints)
            LatencyPoints.RemoveAt(0);

        while (LossPoints.Count > MaxChartPoints)
            LossPoints.RemoveAt(0);
    }

    /// <summary>
    /// StopMtr runs even when nothing is running; it then only unsubscribes a handler that may not
    /// be attached and calls Stop on the engine.
    /// </summary>
    public void Dispose()
    {
        App.ThemeChanged -= OnThemeChanged;
        StopMtr();
        GC.SuppressFinalize(this);
    }
}
