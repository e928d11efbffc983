/*
 * Reports install state and version, and runs an installation that can send progress text.
 */
namespace NetProbe.Core.Services;

public interface INpcapService
{
    bool IsInstalled { get; }
    string? InstalledVersion { get; }

    Task InstallAsync(Action<string>? onProgress = null, CancellationToken ct = default);
}
