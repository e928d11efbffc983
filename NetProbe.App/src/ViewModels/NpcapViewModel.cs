/*
 * Reports Npcap install state from INpcapService and runs the install with progress text. The
 * constructing thread's dispatcher is captured so that progress messages update ProgressText
 * through it. Refresh re-reads the state but does nothing while an install is busy.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetProbe.Core.Services;

namespace NetProbe.App.ViewModels;

public partial class NpcapViewModel : ObservableObject
{
    private readonly INpcapService _npcapService;
    private readonly Dispatcher _dispatcher;

    [ObservableProperty] private bool _isInstalled;
    [ObservableProperty] private string? _version;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _progressText = "";

    public NpcapViewModel(INpcapService npcapService)
    {
        _npcapService = npcapService;
        _dispatcher = Dispatcher.CurrentDispatcher;
        Refresh();
    }

    public void Refresh()
    {
        if (IsBusy)
        {
            ProgressText = "操作进行中，请等待完成...";
            return;
        }
        IsInstalled = _npcapService.IsInstalled;
        Version = _npcapService.InstalledVersion;
        ProgressText = "";
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        IsBusy = true;
        ProgressText = "准备中...";
        try
        {
            // Each progress message is queued onto the captured dispatcher, and no cancellation
            // token is passed.
            await _npcapService.InstallAsync(msg => _dispatcher.InvokeAsync(() => ProgressText = msg), default);
        }
        finally
        {
            // IsBusy is cleared before Refresh, or its busy guard would skip re-reading the state.
            // This also runs when the install throws.
            IsBusy = false;
            Refresh();
        }
    }
}
