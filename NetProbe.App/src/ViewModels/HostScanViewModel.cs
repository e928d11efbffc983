using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetProbe.Capture.Scanner;
using NetProbe.Core.Models;
using NetProbe.Core.Services;

namespace NetProbe.App.ViewModels;

public partial class HostScanViewModel : ObservableObject
{
    private readonly IHostScanner _scanner;
    private readonly INetworkInfoService _networkInfo;
    private readonly Dispatcher _dispatcher;
    private CancellationTokenSource? _cts;
    private Dictionary<string, HeatMapCell> _cellsByIp = [];
    private int _doneCount;

    [ObservableProperty] private string _targetRange = "";
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private int _aliveCount;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private ScannedHost? _selectedHost;

    /// <summary>Replaced by each scan; HostScanView hands it to the heat map on HeatMapChanged.</summary>
    public List<HeatMapCell> Cells { get; private set; } = [];
    public ObservableCollection<ScannedHost> Hosts { get; } = [];
    public event Action? HeatMapChanged;

    public HostScanViewModel(IHostScanner scanner, INetworkInfoService networkInfo)
    {
        _scanner = scanner;
        _networkInfo = networkInfo;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _dispatcher.InvokeAsync(SetDefaultRange, DispatcherPriority.Background);
    }

    /// <summary>The active adapter's IPv4 address as a /24, e.g. 192.168.1.23 → 192.168.1.0/24.</summary>
    private void SetDefaultRange()
    {
        var host = _networkInfo.GetHostInfo();
        var adapters = _networkInfo.GetAdapters();
        var adapter = adapters.FirstOrDefault(a => a.Name == host.ActiveAdapterName) ?? adapters.FirstOrDefault(a => a.IsUp);
        if (adapter == null) return;
        if (IPAddress.TryParse(_networkInfo.GetNetworkInfo(adapter.Id).IPv4Address, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            TargetRange = $"{b[0]}.{b[1]}.{b[2]}.0/24";
        }
    }

    /// <summary>
    /// Host addresses of an IPv4 CIDR between /20 and /32; network and broadcast addresses are left out
    /// up to /30. Returns null for bad input.
    /// </summary>
    private static List<string>? ParseCidr(string text)
    {
        var parts = text.Split('/');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var ip) || ip.AddressFamily != AddressFamily.InterNetwork
            || !int.TryParse(parts[1], out var prefix) || prefix < 20 || prefix > 32)
            return null;
        var b = ip.GetAddressBytes();
        uint value = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        uint mask = uint.MaxValue << (32 - prefix);
        uint first = value & mask, last = first | ~mask;
        if (prefix <= 30) { first++; last--; }
        var list = new List<string>();
        for (uint a = first; a <= last && a >= first; a++)
            list.Add(new IPAddress([(byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a]).ToString());
        return list;
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        var addresses = ParseCidr(TargetRange.Trim());
        if (addresses == null)
        {
            ErrorMessage = "网段格式错误，请输入如 192.168.1.0/24 的 IPv4 网段（前缀 20-32）";
            return;
        }
        ErrorMessage = "";
        var wide = addresses.Count > 256;
        Cells = addresses.Select(a => new HeatMapCell(a, wide ? string.Join('.', a.Split('.')[2..]) : a.Split('.')[3])
            { Status = CellStatus.Scanning }).ToList();
        var cells = _cellsByIp = Cells.ToDictionary(c => c.IpAddress);
        Hosts.Clear();
        SelectedHost = null;
        AliveCount = 0;
        Progress = 0;
        _doneCount = 0;
        HeatMapChanged?.Invoke();

        _cts = new CancellationTokenSource();
        IsScanning = true;
        try
        {
            await _scanner.ScanAsync(addresses, h => _dispatcher.InvokeAsync(() => OnHost(cells, h)), _cts.Token);
            Progress = 100;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ErrorMessage = "扫描失败: " + ex.Message;
        }
        finally
        {
            IsScanning = false;
            _cts.Dispose();
            _cts = null;
        }
        // Results still queued on the dispatcher land first, then unanswered cells go back to unknown.
        await _dispatcher.InvokeAsync(() =>
        {
            foreach (var c in cells.Values.Where(c => c.Status == CellStatus.Scanning))
                c.Status = CellStatus.Unknown;
            HeatMapChanged?.Invoke();
        }, DispatcherPriority.Background);
    }

    [RelayCommand]
    private void Stop() => _cts?.Cancel();

    private void OnHost(Dictionary<string, HeatMapCell> cells, ScannedHost host)
    {
        // Late results of an earlier scan are dropped.
        if (cells != _cellsByIp || !cells.TryGetValue(host.IpAddress, out var cell)) return;
        _doneCount++;
        Progress = _doneCount * 100.0 / cells.Count;
        cell.Host = host;
        cell.LatencyMs = host.LatencyMs;
        cell.Hostname = host.Hostname;
        cell.Status = host.IsAlive ? CellStatus.Alive : CellStatus.Dead;
        if (host.IsAlive)
        {
            Hosts.Add(host);
            AliveCount++;
        }
        HeatMapChanged?.Invoke();
    }

    public void SelectHostByIp(string ip)
    {
        foreach (var c in Cells)
            c.IsSelected = c.IpAddress == ip;
        SelectedHost = Hosts.FirstOrDefault(h => h.IpAddress == ip);
        HeatMapChanged?.Invoke();
    }
}
