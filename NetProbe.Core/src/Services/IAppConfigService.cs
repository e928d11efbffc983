/*
 * Exposes the current application configuration and a call that persists it.
 */
using NetProbe.Core.Models;

namespace NetProbe.Core.Services;

public interface IAppConfigService
{
    AppConfig Config { get; }
    void Save();
}
