using System.Net.Http.Json;
using System.Text.Json;
using NetProbe.Core.Models;

namespace NetProbe.Core.Services;

/// <summary>Reads the update manifest, a JSON object {version, title, detail, url}.</summary>
public class UpdateService : IUpdateService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _manifestUrl;

    public UpdateService(string manifestUrl = "https://author.example/update/latest.json") =>
        _manifestUrl = manifestUrl;

    /// <returns>The manifest's release when it is newer than <paramref name="currentVersion"/>, else null.</returns>
    public async Task<UpdateInfo> CheckAsync(string currentVersion, CancellationToken ct = default)
    {
        try
        {
            var info = await _http.GetFromJsonAsync<UpdateInfo>(_manifestUrl, JsonSerializerOptions.Web, ct);
            if (info is not null && ParseVersion(info.Version) is { } latest && ParseVersion(currentVersion) is { } current
                && latest > current)
                return info;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Checked silently at start: any failure counts as no update.
        }
        return null!;
    }

    /// <summary>Parses "v1.2" or "1.2.0" alike, missing parts as 0, so both compare equal.</summary>
    private static Version? ParseVersion(string? text) =>
        Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
}
