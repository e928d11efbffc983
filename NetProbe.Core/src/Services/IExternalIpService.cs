/*
 * Asynchronously fetches the external IP address as a string, with cancellation support.
 */
namespace NetProbe.Core.Services;

public interface IExternalIpService
{
    Task<string> GetExternalIpAsync(CancellationToken ct = default);
}
