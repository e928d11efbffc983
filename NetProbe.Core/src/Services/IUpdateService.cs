/*
 * Asynchronously checks for update information, given the running version string.
 */
using NetProbe.Core.Models;

namespace NetProbe.Core.Services;

public interface IUpdateService
{
    Task<UpdateInfo> CheckAsync(string currentVersion, CancellationToken ct = default);
}
