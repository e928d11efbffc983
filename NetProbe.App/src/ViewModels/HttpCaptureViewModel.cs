using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetProbe.Capture.Proxy;
using NetProbe.Core.Models;

namespace NetProbe.App.ViewModels;

public partial class HttpCaptureViewModel : ObservableObject, IDisposable
{
    private readonly HttpProxyServer _proxy;
    private readonly CertificateManager _certManager;
    private readonly Dispatcher _dispatcher;
    private DateTime _startTime;
    private PeriodicTimer? _elapsedTimer;
    private CancellationTokenSource? _elapsedCts;
    [ObservableProperty] private bool _isCapturing;
    [ObservableProperty] private int _sessionCount;
    [ObservableProperty] private string _elapsed = "00:00:00";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _isCertInstalled;
    partial void OnIsCertInstalledChanged(bool value) => OnPropertyChanged(nameof(HttpsStatusLabel));

    [ObservableProperty] private HttpSession? _selectedSession;
    [ObservableProperty] private WebSocketMessage? _selectedWsMessage;

    public string HttpsStatusLabel => IsCertInstalled
        ? "🔓 HTTPS 解密已启用"
        : "🔒 HTTPS 解密未启用";

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _activeTypeFilter = "All";

    partial void OnSearchTextChanged(string value) => FilteredSessions.Refresh();
    partial void OnActiveTypeFilterChanged(string value) => FilteredSessions.Refresh();

    [RelayCommand]
    private void SetTypeFilter(string filter) => ActiveTypeFilter = filter;

    public ObservableCollection<HttpSession> Sessions { get; } = [];
    public ICollectionView FilteredSessions { get; }

    public HttpCaptureViewModel(HttpProxyServer proxy, CertificateManager certManager)
    {
        _proxy = proxy;
        _certManager = certManager;
        _dispatcher = Dispatcher.CurrentDispatcher;
        IsCertInstalled = _certManager.IsCertificateInstalled();

        FilteredSessions = CollectionViewSource.GetDefaultView(Sessions);
        FilteredSessions.Filter = obj => obj is HttpSession s && FilterSession(s);
    }

    private bool FilterSession(HttpSession s)
    {
        // Type filter
        if (ActiveTypeFilter != "All")
        {
            bool typeMatch = ActiveTypeFilter switch
            {
                "WS" => s.IsWebSocket,
                "JS" => s.TypeLabel == "js",
                "CSS" => s.TypeLabel == "css",
                "Img" => s.TypeLabel == "img",
                "Doc" => s.TypeLabel is "html" or "pdf",
                "Font" => s.TypeLabel == "font",
                "XHR" => !s.IsWebSocket && s.TypeLabel is "json" or "xml" or "form" or "text",
                "Other" => !s.IsWebSocket && s.TypeLabel is "" or "other" or "bin" or "video" or "audio",
                _ => true,
            };
            if (!typeMatch) return false;
        }

        // Search text filter
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var search = SearchText;
            return s.Url.Contains(search, StringComparison.OrdinalIgnoreCase)
                || s.Host.Contains(search, StringComparison.OrdinalIgnoreCase)
                || s.Path.Contains(search, StringComparison.OrdinalIgnoreCase)
                || s.Method.Contains(search, StringComparison.OrdinalIgnoreCase)
                || s.StatusCode.ToString().Contains(search);
        }

        return true;
    }

    [RelayCommand]
    private void StartCapture()
    {
        StatusMessage = "";
        Sessions.Clear();
        SessionCount = 0;

        // Enable HTTPS decryption if cert is installed  
        _proxy.HttpsDecryptionEnabled = IsCertInstalled;
        _proxy.SessionCaptured += OnSession;
        _proxy.WebSocketMessageCaptured += OnWsMessage;
        _proxy.WebSocketClosed += OnWsClosed;
        _proxy.ErrorOccurred += OnError;
        _proxy.Start(18080);

        if (_proxy.IsRunning)
        {
            SystemProxyHelper.SetProxy("127.0.0.1", _proxy.Port);
            _proxy.UpstreamProxy = SystemProxyHelper.UpstreamProxy;
            IsCapturing = true;
            _startTime = DateTime.Now;
            var statusMsg = $"代理已启动 (127.0.0.1:{_proxy.Port})，系统代理已自动配置";
            if (_proxy.UpstreamProxy != null)
                statusMsg += $" | 上游代理: {_proxy.UpstreamProxy}";
            StatusMessage = statusMsg;
            StartElapsedTimer();
        }
        else
        {
            _proxy.SessionCaptured -= OnSession;
            _proxy.WebSocketMessageCaptured -= OnWsMessage;
            _proxy.WebSocketClosed -= OnWsClosed;
            _proxy.ErrorOccurred -= OnError;
        }
    }

    [RelayCommand]
    private void StopCapture()
    {
        _proxy.SessionCaptured -= OnSession;
        _proxy.WebSocketMessageCaptured -= OnWsMessage;
        _proxy.WebSocketClosed -= OnWsClosed;
        _proxy.ErrorOccurred -= OnError;
        _proxy.Stop();
        SystemProxyHelper.RestoreProxy();
        IsCapturing = false;
        StopElapsedTimer();
        StatusMessage = "已停止，系统代理已还原";
    }

    [RelayCommand]
    private void ClearResults()
    {
        Sessions.Clear();
        SessionCount = 0;
        SelectedSession = null;
        SelectedWsMessage = null;
    }

    [RelayCommand]
    private void InstallCert()
    {
        try { _certManager.InstallCertificate(); IsCertInstalled = true; StatusMessage = "证书已安装"; }
        catch (Exception ex) { StatusMessage = $"证书安装失败: {ex.Message}"; }
    }

    [RelayCommand]
    private void RemoveCert()
    {
        try { _certManager.UninstallCertificate(); IsCertInstalled = false; StatusMessage = "证书已移除"; }
        catch (Exception ex) { StatusMessage = $"证书移除失败: {ex.Message}"; }
    }

    private void OnSession(object? sender, HttpSession s)
    {
        _dispatcher.InvokeAsync(() =>
        {
            Sessions.Add(s);
            SessionCount = Sessions.Count;
        });
    }

    private void OnError(object? sender, string msg)
    {
        _dispatcher.InvokeAsync(() => StatusMessage = msg);
    }

    private void OnWsMessage(object? sender, (int sessionId, WebSocketMessage msg) e)
    {
        _dispatcher.InvokeAsync(() =>
        {
            var session = Sessions.FirstOrDefault(s => s.Id == e.sessionId);
            session?.WebSocketMessages.Add(e.msg);
        });
    }

    private void OnWsClosed(object? sender, int sessionId)
    {
        _dispatcher.InvokeAsync(() =>
        {
            var session = Sessions.FirstOrDefault(s => s.Id == sessionId);
            if (session != null)
                session.IsWsConnected = false;
        });
    }

    private void StartElapsedTimer()
    {
        StopElapsedTimer();
        _elapsedCts = new CancellationTokenSource();
        _elapsedTimer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        _ = Task.Run(async () =>
        {
            try
            {
                while (_elapsedTimer != null && await _elapsedTimer.WaitForNextTickAsync(_elapsedCts!.Token))
                    _dispatcher.InvokeAsync(() => Elapsed = (DateTime.Now - _startTime).ToString(@"hh\:mm\:ss"));
            }
            catch (OperationCanceledException) { }
        });
    }

    private void StopElapsedTimer()
    {
        _elapsedCts?.Cancel();
        _elapsedTimer?.Dispose();
        _elapsedCts?.Dispose();
        _elapsedTimer = null;
        _elapsedCts = null;
    }

    public void Dispose()
    {
        if (IsCapturing)
            StopCapture();
        StopElapsedTimer();
        GC.SuppressFinalize(this);
    }
}
