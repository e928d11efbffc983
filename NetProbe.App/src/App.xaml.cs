using System.Windows;
using System.Windows.Media.Effects;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Extensions.DependencyInjection;
using NetProbe.Core.Models;
using NetProbe.Core.Services;

namespace NetProbe.App;

/// <summary>App.xaml 的交互逻辑</summary>
public partial class App : Application
{
    private static ServiceProvider? _serviceProvider;
    private static IAppConfigService? _configService;

    public new static IServiceProvider Services =>
        _serviceProvider ?? throw new InvalidOperationException("Service provider not initialized.");

    public static bool IsDarkTheme => _configService?.Config.IsDarkTheme == true;

    public static event Action<bool>? ThemeChanged;

    protected override void OnStartup(StartupEventArgs e)
    {
        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();

        // Sync theme from config to LiveCharts on startup
        _configService = _serviceProvider.GetRequiredService<IAppConfigService>();
        ApplyTheme(_configService.Config.IsDarkTheme);

        base.OnStartup(e);
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Core services
        services.AddSingleton<IAppConfigService, AppConfigService>();
        services.AddSingleton<IProcessInfoService, ProcessInfoService>();
        services.AddSingleton<INetworkInfoService, NetworkInfoService>();
        services.AddSingleton<ISpeedMonitorService, SpeedMonitorService>();
        services.AddSingleton<ISystemResourceService, SystemResourceService>();
        services.AddSingleton<IExternalIpService, ExternalIpService>();
        services.AddSingleton<INpcapService, NpcapService>();

        // Capture engine
        services.AddSingleton<NetProbe.Capture.ICaptureEngine, NetProbe.Capture.NpcapCaptureEngine>();

        // Proxy services
        services.AddSingleton<NetProbe.Capture.Proxy.CertificateManager>();
        services.AddSingleton<NetProbe.Capture.Proxy.HttpProxyServer>();

        // Host scanner + IP geo + Connection tracker
        services.AddSingleton<NetProbe.Capture.Scanner.IHostScanner, NetProbe.Capture.Scanner.HostScanner>();
        services.AddSingleton<NetProbe.Capture.Network.IIpGeoService, NetProbe.Capture.Network.IpGeoService>();
        services.AddSingleton<NetProbe.Capture.Network.IConnectionTracker, NetProbe.Capture.Network.ConnectionTracker>();
        services.AddSingleton<NetProbe.Capture.Quality.IMtrEngine, NetProbe.Capture.Quality.MtrEngine>();

        // Update check + port scanners + route table
        services.AddSingleton<NetProbe.Core.Services.IUpdateService, NetProbe.Core.Services.UpdateService>();
        services.AddSingleton<NetProbe.Capture.Scanner.IPortScanner, NetProbe.Capture.Scanner.PortScanner>();
        services.AddSingleton<NetProbe.Capture.Scanner.ISynScanner, NetProbe.Capture.Scanner.SynScanner>();
        services.AddSingleton<NetProbe.Capture.Network.IRouteTableService, NetProbe.Capture.Network.RouteTableService>();

        // ViewModels
        services.AddSingleton<NetProbe.App.ViewModels.NpcapViewModel>();
        services.AddSingleton<NetProbe.App.ViewModels.MainViewModel>();
        services.AddSingleton<NetProbe.App.ViewModels.DashboardViewModel>();
        services.AddSingleton<NetProbe.App.ViewModels.TrafficViewModel>();
        services.AddSingleton<NetProbe.App.ViewModels.HttpCaptureViewModel>();
        services.AddSingleton<NetProbe.App.ViewModels.HostScanViewModel>();
        services.AddSingleton<NetProbe.App.ViewModels.ConnectionViewModel>();
        services.AddSingleton<NetProbe.App.ViewModels.QualityViewModel>();
        services.AddSingleton<NetProbe.App.ViewModels.DnsAnalysisViewModel>();
        services.AddSingleton<NetProbe.App.ViewModels.PortScanViewModel>();
        services.AddSingleton<NetProbe.App.ViewModels.RouteTableViewModel>();
        services.AddSingleton<NetProbe.App.ViewModels.SettingsViewModel>();
    }

    public static void SwitchTheme(bool dark)
    {
        ApplyTheme(dark);
        if (_configService != null)
        {
            _configService.Config.IsDarkTheme = dark;
            _configService.Save();
        }
        ThemeChanged?.Invoke(dark);
    }

    private static void ApplyTheme(bool dark)
    {
        var themeUri = dark
            ? new Uri("Resources/Themes/DarkTheme.xaml", UriKind.Relative)
            : new Uri("Resources/Themes/LightTheme.xaml", UriKind.Relative);
        Current.Resources.MergedDictionaries[0] = new ResourceDictionary { Source = themeUri };

        // Sync LiveCharts theme
        LiveCharts.Configure(config =>
        {
            if (dark)
                config.AddDarkTheme();
            else
                config.AddLightTheme();
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _configService?.Save();
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }
}
