using System.Net;

namespace NetProbe.Core.Services;

public class ExternalIpService : IExternalIpService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string _url;

    public ExternalIpService(string url = "https://api.ipify.org") => _url = url;

    public async Task<string> GetExternalIpAsync(CancellationToken ct = default)
    {
        try
        {
            var text = (await _http.GetStringAsync(_url, ct)).Trim();
            return IPAddress.TryParse(text, out _) ? text : "-";
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return "-";
        }
    }
}
