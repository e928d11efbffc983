using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetProbe.Capture.Scanner;
using NetProbe.Core.Models;

namespace NetProbe.App.ViewModels;

public partial class PortScanViewModel : ObservableObject
{
    private readonly IPortScanner _connectScanner;
    private readonly ISynScanner _synScanner;
    private readonly Dispatcher _dispatcher;
    private CancellationTokenSource? _cts;
    private int _scanId;

    [ObservableProperty] private string _targetHost = "";
    [ObservableProperty] private string _portsText = "21,22,23,25,53,80,110,135,139,143,443,445,1433,3306,3389,5432,6379,8080";
    [ObservableProperty] private ScanMethod _selectedMethod = ScanMethod.Connect;
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private int _openCount;
    [ObservableProperty] private int _scannedCount;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private string _errorMessage = "";

    public ScanMethod[] Methods { get; } = [ScanMethod.Connect, ScanMethod.Syn];
    public ObservableCollection<PortScanResult> Results { get; } = [];

    public PortScanViewModel(IPortScanner connectScanner, ISynScanner synScanner)
    {
        _connectScanner = connectScanner;
        _synScanner = synScanner;
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>Ports and ranges separated by commas, e.g. "22,80,8000-8100"; null and an error text for bad input.</summary>
    private static List<int>? ParsePorts(string text, out string error)
    {
        error = "";
        var ports = new List<int>();
        foreach (var raw in text.Split([',', '，', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            var range = raw.Split('-');
            if (range.Length > 2
                || !int.TryParse(range[0], out var from)
                || !int.TryParse(range[^1], out var to)
                || from < 1 || to > 65535 || from > to)
            {
                error = $"端口格式错误: \"{raw}\"，请输入 1-65535 的端口，如 22,80,8000-8100";
                return null;
            }
            for (int p = from; p <= to; p++)
                ports.Add(p);
        }
        if (ports.Count == 0)
        {
            error = "请输入要扫描的端口，如 22,80,8000-8100";
            return null;
        }
        return ports.Distinct().ToList();
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        var host = TargetHost.Trim();
        if (host.Length == 0)
        {
            ErrorMessage = "请输入目标主机";
            return;
        }
        var ports = ParsePorts(PortsText, out var error);
        if (ports == null)
        {
            ErrorMessage = error;
            return;
        }
        ErrorMessage = "";
        Results.Clear();
        OpenCount = 0;
        ScannedCount = 0;
        TotalCount = ports.Count;
        var id = ++_scanId;
        IPortScanner scanner = SelectedMethod == ScanMethod.Syn ? _synScanner : _connectScanner;

        _cts = new CancellationTokenSource();
        IsScanning = true;
        try
        {
            await scanner.ScanAsync(host, ports, r => _dispatcher.InvokeAsync(() => OnResult(id, r)), _cts.Token);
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
    }

    [RelayCommand]
    private void Stop() => _cts?.Cancel();

    private void OnResult(int id, PortScanResult result)
    {
        if (id != _scanId) return;
        ScannedCount++;
        Results.Add(result);
        if (result.Status == PortStatus.Open)
            OpenCount++;
    }
}
