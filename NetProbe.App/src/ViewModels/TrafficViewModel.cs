/*
 * Drives a packet-capture view. It lists devices once the Npcap view model reports that Npcap is
 * installed, and it starts and stops the capture engine on the chosen device with an optional BPF
 * filter. Packets raised by the engine are collected into Packets. FilteredPackets mirrors Packets
 * through the protocol, source, destination and free-text filters; it grows per packet as packets
 * arrive and is rebuilt whenever one of those filters changes. Engine events and the one-second
 * timer update state through the dispatcher captured at construction, so the constructor must run
 * on the UI thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetProbe.Capture;
using NetProbe.Core.Models;
using NetProbe.Core.Services;
using System.Collections.ObjectModel;

namespace NetProbe.App.ViewModels;

public partial class TrafficViewModel : ObservableObject, IDisposable
{
    private readonly ICaptureEngine _engine;
    private readonly IAppConfigService _config;
    /// <summary>
    /// Packet, error and timer callbacks marshal through this dispatcher, because the collections
    /// bound to the view must change on the UI thread.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// This field and _elapsedCts are both null whenever no timer runs.
    /// </summary>
    private PeriodicTimer? _elapsedTimer;
    private CancellationTokenSource? _elapsedCts;

    [ObservableProperty] private bool _isCapturing;
    [ObservableProperty] private string _elapsed = "00:00:00";
    [ObservableProperty] private NetworkAdapterInfo? _selectedDevice;
    [ObservableProperty] private int _capturedCount;
    [ObservableProperty] private int _droppedCount;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private TrafficPacket? _selectedPacket;

    // Filters
    [ObservableProperty] private string _bpfFilter = "";
    [ObservableProperty] private string _displayFilter = "";
    /// <summary>
    /// The value 全部 turns off protocol matching; it is also the first entry of ProtocolOptions.
    /// </summary>
    [ObservableProperty] private string _protocolFilter = "全部";
    [ObservableProperty] private string _srcFilter = "";
    [ObservableProperty] private string _dstFilter = "";
    [ObservableProperty] private string _containsFilter = "";
    [ObservableProperty] private int _displayedCount;

    public ObservableCollection<NetworkAdapterInfo> AvailableDevices { get; } = [];
    public ObservableCollection<TrafficPacket> Packets { get; } = [];
    public ObservableCollection<TrafficPacket> FilteredPackets { get; } = [];
    public NpcapViewModel Npcap { get; }
    public string[] ProtocolOptions { get; } = ["全部", "TCP", "UDP", "DNS", "HTTP", "HTTPS"];

    public TrafficViewModel(ICaptureEngine engine, NpcapViewModel npcap, IAppConfigService config)
    {
        _engine = engine;
        _config = config;
        Npcap = npcap;
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        // This reloads devices if Npcap becomes installed after construction.
        Npcap.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(NpcapViewModel.IsInstalled) && Npcap.IsInstalled)
                LoadDevices();
        };

        if (Npcap.IsInstalled)
            LoadDevices();
    }

    private void LoadDevices()
    {
        // Clearing first makes a repeated load replace the list rather than append to it.
        AvailableDevices.Clear();
        try
        {
            foreach (var a in _engine.GetAvailableDevices())
                AvailableDevices.Add(a);

            var lastId = _config.Config.LastCaptureDeviceId;
            // Prefers the device saved at the last capture start. If none was saved or that device
            // is gone, it falls back to the first device, or to null when the list is empty.
            var match = !string.IsNullOrEmpty(lastId)
                ? AvailableDevices.FirstOrDefault(d => d.Id == lastId)
                : null;
            SelectedDevice = match ?? AvailableDevices.FirstOrDefault();
        }
        catch (Exception ex)
        {
            ErrorMessage = "加载网卡失败: " + ex.Message;
        }
    }

    [RelayCommand]
    private void StartCapture()
    {
        if (SelectedDevice is null) return;

        // The choice is saved before starting, so LoadDevices reselects it next time even if the
        // start fails.
        _config.Config.LastCaptureDeviceId = SelectedDevice.Id;
        _config.Save();

        ErrorMessage = "";
        Packets.Clear();
        FilteredPackets.Clear();
        CapturedCount = 0;
        DisplayedCount = 0;
        DroppedCount = 0;
        // Handlers are attached before Start so early packets are not missed. They are detached
        // below if the engine did not come up, so a retry does not subscribe twice.
        _engine.PacketCaptured += OnPacket;
        _engine.ErrorOccurred += OnError;

        _engine.Start(SelectedDevice.Id, string.IsNullOrWhiteSpace(BpfFilter) ? null : BpfFilter);
        IsCapturing = _engine.IsRunning;

        if (IsCapturing)
            StartElapsedTimer();
        else
        {
            _engine.PacketCaptured -= OnPacket;
            _engine.ErrorOccurred -= OnError;
        }
    }

    [RelayCommand]
    private void StopCapture()
    {
        // Unsubscribing before Stop keeps late events from adding packets after capture ends.
        _engine.PacketCaptured -= OnPacket;
        _engine.ErrorOccurred -= OnError;
        _engine.Stop();
        IsCapturing = false;
        StopElapsedTimer();
        // The dropped count is read only here, after stopping, not while capturing.
        DroppedCount = _engine.Statistics.DroppedCount;
    }

    [RelayCommand]
    private void ClearResults()
    {
        // Clearing results leaves DroppedCount and any running capture untouched.
        Packets.Clear();
        FilteredPackets.Clear();
        CapturedCount = 0;
        DisplayedCount = 0;
        SelectedPacket = null;
    }

    private void OnPacket(object? sender, TrafficPacket p)
    {
        // InvokeAsync queues the update on the UI thread without blocking whoever raised the
        // event.
        _ = _dispatcher.InvokeAsync(() =>
        {
            Packets.Add(p);
            CapturedCount = Packets.Count;

            if (MatchesDisplayFilter(p))
            {
                FilteredPackets.Add(p);
                DisplayedCount = FilteredPackets.Count;
            }
        });
    }

    private bool MatchesDisplayFilter(TrafficPacket p)
    {
        if (ProtocolFilter != "全部" && p.Protocol != ProtocolFilter) return false;
        if (!string.IsNullOrWhiteSpace(SrcFilter) && !p.SourceAddress.Contains(SrcFilter, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrWhiteSpace(DstFilter) && !p.DestinationAddress.Contains(DstFilter, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrWhiteSpace(ContainsFilter)) {
            var f = ContainsFilter;
            // Free text passes if it occurs in any of the info, source, destination or protocol
            // fields.
            if (!p.Info.Contains(f, StringComparison.OrdinalIgnoreCase) &&
                !p.SourceAddress.Contains(f, StringComparison.OrdinalIgnoreCase) &&
                !p.DestinationAddress.Contains(f, StringComparison.OrdinalIgnoreCase) &&
                !p.Protocol.Contains(f, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    /// <summary>
    /// Each of these filter changes rescans every captured packet.
    /// </summary>
    partial void OnProtocolFilterChanged(string value) => ApplyDisplayFilter();
    partial void OnSrcFilterChanged(string value) => ApplyDisplayFilter();
    partial void OnDstFilterChanged(string value) => ApplyDisplayFilter();
    partial void OnContainsFilterChanged(string value) => ApplyDisplayFilter();

    private void ApplyDisplayFilter()
    {
        FilteredPackets.Clear();
        foreach (var p in Packets)
            if (MatchesDisplayFilter(p)) FilteredPackets.Add(p);
        DisplayedCount = FilteredPackets.Count;
    }

    private void OnError(object? sender, string msg)
    {
        _ = _dispatcher.InvokeAsync(() => ErrorMessage = msg);
    }

    private void StartElapsedTimer()
    {
        // Stopping first means a restart never leaves two tick loops running.
        StopElapsedTimer();
        _elapsedCts = new CancellationTokenSource();
        _elapsedTimer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        _ = Task.Run(async () =>
        {
            try
            {
                // The loop ends on cancellation, or when the disposed timer makes
                // WaitForNextTickAsync return false. The time shown comes from the engine
                // statistics, so 3725 seconds displays as 01:02:05.
                while (_elapsedTimer is not null && await _elapsedTimer.WaitForNextTickAsync(_elapsedCts.Token))
                    _ = _dispatcher.InvokeAsync(() => Elapsed = _engine.Statistics.Elapsed.ToString(@"hh\:mm\:ss"));
            }
            catch (OperationCanceledException) { }
        });
    }

    private void StopElapsedTimer()
    {
        // Cancelling before disposing wakes a pending wait through cancellation, which the loop
        // catches.
        _elapsedCts?.Cancel();
        _elapsedTimer?.Dispose();
        _elapsedCts?.Dispose();
        _elapsedTimer = null;
        _elapsedCts = null;
    }

    public void Dispose()
    {
        // StopCapture also detaches the engine handlers; the second timer stop finds null fields
        // and does nothing.
        StopCapture();
        StopElapsedTimer();
        GC.SuppressFinalize(this);
    }
}
