using System.Collections.ObjectModel;
using System.ComponentModel;

namespace NetProbe.Core.Models;

public class HttpSession : INotifyPropertyChanged
{
    private bool _isWsConnected;

    public int Id { get; init; }
    public DateTime Timestamp { get; init; }
    public string Method { get; init; } = "";
    public string Url { get; init; } = "";
    public string Host { get; init; } = "";
    public string Path { get; init; } = "";
    public int StatusCode { get; init; }
    public string ContentType { get; init; } = "";
    public string TypeLabel { get; init; } = "";
    public double DurationMs { get; init; }
    public long Size { get; init; }
    public string RequestHeaders { get; init; } = "";
    public string RequestBody { get; init; } = "";
    public string ResponseHeaders { get; init; } = "";
    public string ResponseBody { get; init; } = "";
    public bool IsWebSocket { get; init; }
    public ObservableCollection<WebSocketMessage> WebSocketMessages { get; } = [];

    public bool IsWsConnected
    {
        get => _isWsConnected;
        set
        {
            if (_isWsConnected == value) return;
            _isWsConnected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsWsConnected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
