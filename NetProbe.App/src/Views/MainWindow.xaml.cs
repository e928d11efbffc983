/*
 * Main window code-behind. It publishes its dialog control through a static property, takes its
 * view model from the application's service provider, and stores window geometry in the app config
 * service. Geometry is restored once the window handle exists and saved when the window closes.
 * After the restore, a silent update check is started and not awaited.
 */
using NetProbe.App.Controls;
using NetProbe.App.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace NetProbe.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Assigned in the constructor, so it stays null until a MainWindow is created and then refers
    /// to the latest one.
    /// </summary>
    public static MessageDialog? Dialog { get; private set; }

    public MainWindow()
    {
        InitializeComponent();
        Dialog = GlobalDialog;

        // GetService returns null when MainViewModel isn't registered; the DataContext type check
        // in OnSourceInitialized then skips the update check.
        DataContext = App.Services.GetService(typeof(MainViewModel));

        SourceInitialized += OnSourceInitialized;
        Closing += (_, _) => SaveWindowState();
    }

    void OnSourceInitialized(object? sender, EventArgs e)
    {
        RestoreWindowState();
        if (DataContext is MainViewModel vm)
            _ = vm.Settings.CheckUpdateSilentAsync();
    }

    void RestoreWindowState()
    {
        var cfg = App.Services.GetRequiredService<Core.Services.IAppConfigService>().Config;
        // A stored size of 100 or less counts as unset and falls back to 1280 by 800.
        var w = cfg.WindowWidth > 100 ? cfg.WindowWidth : 1280;
        var h = cfg.WindowHeight > 100 ? cfg.WindowHeight : 800;
        Width = w;
        Height = h;

        // 多显示器安全范围
        var vLeft = SystemParameters.VirtualScreenLeft;
        var vTop = SystemParameters.VirtualScreenTop;
        var vRight = vLeft + SystemParameters.VirtualScreenWidth;
        var vBottom = vTop + SystemParameters.VirtualScreenHeight;

        // A NaN left or top means no position was saved.
        if (!double.IsNaN(cfg.WindowLeft) && !double.IsNaN(cfg.WindowTop))
        {
            double left = cfg.WindowLeft;
            double top = cfg.WindowTop;

            // 确保窗口至少 200px 在可视区域内
            left = Math.Max(vLeft - w + 200, Math.Min(left, vRight - 200));
            top = Math.Max(vTop, Math.Min(top, vBottom - 100));

            Left = left;
            Top = top;
        }
        else
        {
            // 首次启动：主显示器居中
            Left = (SystemParameters.PrimaryScreenWidth - w) / 2;
            Top = (SystemParameters.PrimaryScreenHeight - h) / 2;
        }

        if (cfg.WindowMaximized) WindowState = WindowState.Maximized;
    }

    void SaveWindowState()
    {
        var svc = App.Services.GetRequiredService<Core.Services.IAppConfigService>();
        var cfg = svc.Config;
        cfg.WindowMaximized = WindowState == WindowState.Maximized;
        // When the window isn't in the Normal state, RestoreBounds supplies the normal-state
        // rectangle. That rectangle, not the maximized size, is what gets saved and restored.
        var rect = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        // A rectangle of 100 px or less in either dimension keeps the earlier geometry, but the
        // maximized flag is still updated and the config still saved.
        if (rect.Width > 100 && rect.Height > 100)
        {
            cfg.WindowLeft = rect.Left;
            cfg.WindowTop = rect.Top;
            cfg.WindowWidth = rect.Width;
            cfg.WindowHeight = rect.Height;
        }
        svc.Save();
    }

    void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void OnMaxRestore(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        // The glyph is chosen from the state just set.
        MaxRestoreBtn.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
    }
    void OnClose(object sender, RoutedEventArgs e) => Close();
}
