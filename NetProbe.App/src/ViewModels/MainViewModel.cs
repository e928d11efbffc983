/*
 * Switches the shown page among ten injected page view models and keeps the theme and sidebar
 * labels in step with App.IsDarkTheme and IsSidebarExpanded. NavigateTo sets CurrentPage from a
 * string key. ToggleTheme and ToggleSidebar each change one piece of state and then call
 * UpdateThemeLabel, which rebuilds every label from both flags.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NetProbe.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public DashboardViewModel Dashboard { get; }
    public TrafficViewModel Traffic { get; }
    public HttpCaptureViewModel HttpCapture { get; }
    public HostScanViewModel HostScan { get; }
    public ConnectionViewModel Connection { get; }
    public PortScanViewModel PortScan { get; }
    public RouteTableViewModel RouteTable { get; }
    public QualityViewModel Quality { get; }
    public DnsAnalysisViewModel DnsAnalysis { get; }
    public SettingsViewModel Settings { get; }

    /// <summary>
    /// Holds one of the page view models; it starts as Dashboard and is changed only by NavigateTo.
    /// </summary>
    [ObservableProperty] private object _currentPage;
    [ObservableProperty] private string _statusText = "就绪";
    [ObservableProperty] private bool _isNetworkConnected = true;
    [ObservableProperty] private string _themeLabel;
    [ObservableProperty] private string _themeIcon;
    [ObservableProperty] private string _themeToolTip;
    [ObservableProperty] private string _sidebarToggleLabel = "☰  折叠菜单";
    [ObservableProperty] private bool _isSidebarExpanded = true;
    [ObservableProperty] private GridLength _sidebarWidth = new(180);

    public MainViewModel(
        DashboardViewModel dashboard,
        TrafficViewModel traffic,
        HttpCaptureViewModel httpCapture,
        HostScanViewModel hostScan,
        ConnectionViewModel connection,
        QualityViewModel quality,
        DnsAnalysisViewModel dnsAnalysis,
        SettingsViewModel settings,
        PortScanViewModel portScan,
        RouteTableViewModel routeTable)
    {
        Dashboard = dashboard;
        Traffic = traffic;
        HttpCapture = httpCapture;
        HostScan = hostScan;
        Connection = connection;
        Quality = quality;
        DnsAnalysis = dnsAnalysis;
        Settings = settings;
        PortScan = portScan;
        RouteTable = routeTable;
        CurrentPage = Dashboard;
        // The backing fields are set directly here, with the long labels, because the sidebar
        // starts expanded; this gives the same labels UpdateThemeLabel would produce in that
        // state.
        _themeLabel = App.IsDarkTheme ? "☀  浅色模式" : "🌙  深色模式";
        _themeIcon = App.IsDarkTheme ? "☀" : "🌙";
        _themeToolTip = App.IsDarkTheme ? "切换到浅色模式" : "切换到深色模式";
    }

    [RelayCommand]
    private void NavigateTo(string page)
    {
        // Null or unknown keys fall back to Dashboard rather than leaving the current page
        // unchanged, so "Foo" shows the dashboard.
        CurrentPage = page switch
        {
            "Dashboard" => Dashboard,
            "Traffic" => Traffic,
            "HttpCapture" => HttpCapture,
            "HostScan" => HostScan,
            "Connection" => Connection,
            "PortScan" => PortScan,
            "RouteTable" => RouteTable,
            "Quality" => Quality,
            "DnsAnalysis" => DnsAnalysis,
            "Settings" => Settings,
            _ => Dashboard
        };
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // The theme is switched first because UpdateThemeLabel reads App.IsDarkTheme to pick the
        // new labels.
        App.SwitchTheme(!App.IsDarkTheme);
        UpdateThemeLabel();
    }

    [RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarExpanded = !IsSidebarExpanded;
        SidebarWidth = IsSidebarExpanded ? new GridLength(180) : new GridLength(52);
        // The labels are rebuilt here because the theme label shrinks to its icon when the sidebar
        // collapses, so collapsing in dark mode sets ThemeLabel to "☀" alone.
        UpdateThemeLabel();
    }

    private void UpdateThemeLabel()
    {
        ThemeLabel = IsSidebarExpanded
            ? (App.IsDarkTheme ? "☀  浅色模式" : "🌙  深色模式")
            : (App.IsDarkTheme ? "☀" : "🌙");
        ThemeIcon = App.IsDarkTheme ? "☀" : "🌙";
        ThemeToolTip = App.IsDarkTheme ? "切换到浅色模式" : "切换到深色模式";
        SidebarToggleLabel = IsSidebarExpanded ? "☰  折叠菜单" : "☰";
    }
}
