using System.Collections.ObjectModel;
using System.Net;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using NetProbe.App.Helpers;
using NetProbe.App.Views;
using NetProbe.Capture.Network;
using NetProbe.Core.Models;

namespace NetProbe.App.ViewModels;

public partial class RouteTableViewModel : ObservableObject, IDisposable
{
    private readonly IRouteTableService _routeService;
    private PeriodicTimer? _refreshTimer;
    private CancellationTokenSource? _timerCts;

    [ObservableProperty]
    private bool _showIPv6;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private int _refreshIntervalSeconds = 5;

    [ObservableProperty]
    private bool _autoRefresh = true;

    [ObservableProperty]
    private RouteEntry? _selectedRoute;

    [ObservableProperty]
    private string _addDestination = "";

    [ObservableProperty]
    private string _addMask = "255.255.255.0";

    [ObservableProperty]
    private string _addGateway = "";

    [ObservableProperty]
    private int _addMetric = 10;

    [ObservableProperty]
    private bool _addPersistent;

    [ObservableProperty]
    private bool _showAddDialog;

    [ObservableProperty]
    private string _addError = "";

    [ObservableProperty]
    private int _addInterfaceIndex;

    public ObservableCollection<RouteEntry> Routes { get; }
    public ObservableCollection<RouteEntry> FilteredRoutes { get; }

    public List<int> RefreshOptions { get; } = [0, 3, 5, 10, 30];

    public ObservableCollection<InterfaceOption> InterfaceOptions { get; }

    public bool IsAdmin { get; } = AdminHelper.IsAdmin;

    public RouteTableViewModel(IRouteTableService routeService)
    {
        _routeService = routeService;
        Routes = [];
        FilteredRoutes = [];
        InterfaceOptions = [];
    }

    public void Initialize()
    {
        Refresh();
        StartAutoRefresh();
    }

    [RelayCommand]
    private async Task Refresh()
    {
        var showV6 = ShowIPv6;
        var routes = await Task.Run(() => _routeService.GetRoutes(showV6));

        var selectedDest = SelectedRoute?.Destination;
        var selectedPrefix = SelectedRoute?.PrefixLength;

        Routes.Clear();
        foreach (var route in routes)
        {
            if (showV6 || !route.IsIPv6)
            {
                if (!showV6 || route.IsIPv6)
                    Routes.Add(route);
            }
        }

        ApplyFilter();

        if (selectedDest != null)
        {
            SelectedRoute = FilteredRoutes.FirstOrDefault(r =>
                r.Destination == selectedDest && r.PrefixLength == selectedPrefix);
        }
    }

    private void ApplyFilter()
    {
        FilteredRoutes.Clear();
        var search = SearchText.Trim();

        foreach (var route in Routes)
        {
            if (string.IsNullOrEmpty(search)
                || route.Destination.Contains(search, StringComparison.OrdinalIgnoreCase)
                || route.Gateway.Contains(search, StringComparison.OrdinalIgnoreCase)
                || route.InterfaceName.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                FilteredRoutes.Add(route);
            }
        }
    }

    [RelayCommand]
    private async Task DeleteRoute()
    {
        var route = SelectedRoute;
        if (route == null || !IsAdmin) return;

        var confirmed = await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            return await MainWindow.Dialog.ShowConfirm("删除路由",
                $"确定要删除路由 {route.Destination}/{route.PrefixLength} 吗？");
        }).Result;

        if (!confirmed) return;

        try
        {
            var nextHop = route.Gateway == "直连" ? route.IsIPv6 ? "::" : "0.0.0.0" : route.Gateway;
            _routeService.DeleteRoute(route.Destination, route.PrefixLength, nextHop, route.InterfaceIndex);
            await Refresh();
        }
        catch (Exception ex)
        {
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await MainWindow.Dialog.ShowAlert("错误", "删除路由失败: " + ex.Message);
            });
        }
    }

    [RelayCommand]
    private void ShowAddRouteDialog()
    {
        AddDestination = "";
        AddGateway = "";
        AddMask = "255.255.255.0";
        AddMetric = 10;
        AddPersistent = false;
        AddError = "";
        AddInterfaceIndex = 0;

        InterfaceOptions.Clear();
        InterfaceOptions.Add(new InterfaceOption(0, "自动"));

        foreach (var route in Routes.Select(r => (r.InterfaceIndex, r.InterfaceName, r.InterfaceIp)).Distinct())
        {
            if (InterfaceOptions.All(o => o.Index != route.InterfaceIndex))
            {
                InterfaceOptions.Add(new InterfaceOption(route.InterfaceIndex,
                    $"{route.InterfaceName} ({route.InterfaceIp})"));
            }
        }

        ShowAddDialog = true;
    }

    [RelayCommand]
    private static void RestartAsAdmin() => AdminHelper.RestartAsAdmin();

    [RelayCommand]
    private void CancelAddRoute() => ShowAddDialog = false;

    [RelayCommand]
    private async Task ConfirmAddRoute()
    {
        AddError = "";

        if (!IsAdmin)
        {
            AddError = "需要管理员权限";
            return;
        }

        if (string.IsNullOrWhiteSpace(AddDestination))
        {
            AddError = "请输入目标网络";
            return;
        }

        if (string.IsNullOrWhiteSpace(AddGateway))
        {
            AddError = "请输入网关地址";
            return;
        }

        if (!IPAddress.TryParse(AddDestination, out _))
        {
            AddError = "目标网络格式无效";
            return;
        }

        if (!IPAddress.TryParse(AddGateway, out _))
        {
            AddError = "网关地址格式无效";
            return;
        }

        try
        {
            var prefix = MaskToPrefix(AddMask);
            var result = _routeService.AddRoute(
                AddDestination,
                prefix,
                AddGateway,
                AddInterfaceIndex,
                AddMetric,
                AddPersistent);

            ShowAddDialog = false;
            await Refresh();

            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await MainWindow.Dialog.ShowAlert("添加成功", $"路由 {AddDestination}/{prefix} → {AddGateway} 已添加\n{result}");
            });
        }
        catch (Exception ex)
        {
            AddError = ex.Message;
        }
    }

    private void StartAutoRefresh()
    {
        _timerCts?.Cancel();
        _refreshTimer?.Dispose();

        if (!AutoRefresh || RefreshIntervalSeconds <= 0) return;

        _timerCts = new CancellationTokenSource();
        _refreshTimer = new PeriodicTimer(TimeSpan.FromSeconds(RefreshIntervalSeconds));
        _ = RunAutoRefresh(_timerCts.Token);
    }

    private async Task RunAutoRefresh(CancellationToken ct)
    {
        var timer = _refreshTimer!;
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                await Application.Current.Dispatcher.InvokeAsync(async () => await Refresh());
            }
        }
        catch (OperationCanceledException) { }
    }

    private static int MaskToPrefix(string mask)
    {
        if (string.IsNullOrWhiteSpace(mask)) return 24;
        if (int.TryParse(mask, out var prefix)) return prefix >= 0 && prefix <= 128 ? prefix : 24;
        if (!IPAddress.TryParse(mask, out var addr)) return 24;

        var bytes = addr.GetAddressBytes();
        var bits = 0;
        foreach (var b in bytes)
        {
            for (var i = 7; i >= 0; i--)
            {
                if ((b & (1 << i)) != 0) bits++;
                else return bits;
            }
        }
        return bits;
    }

    partial void OnShowIPv6Changed(bool value) => Refresh();

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnRefreshIntervalSecondsChanged(int value) => StartAutoRefresh();

    partial void OnAutoRefreshChanged(bool value) => StartAutoRefresh();

    public void Dispose()
    {
        _timerCts?.Cancel();
        _refreshTimer?.Dispose();
        _timerCts?.Dispose();
    }

    [RelayCommand]
    private void ExportCsv()
    {
        CsvExporter.ExportWithDialog(
            FilteredRoutes.Select(r => new Dictionary<string, string>
            {
                ["目标网络"] = r.Destination,
                ["前缀"] = $"/{r.PrefixLength}",
                ["网关"] = r.Gateway,
                ["接口IP"] = r.InterfaceIp,
                ["接口"] = r.InterfaceName,
                ["跃点"] = r.Metric.ToString(),
                ["类型"] = r.Type.ToString(),
                ["协议"] = r.Protocol.ToString(),
            }),
            "RouteTable");
    }
}
