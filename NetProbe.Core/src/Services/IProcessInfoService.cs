/*
 * Looks up a process name from its process id.
 */
namespace NetProbe.Core.Services;

public interface IProcessInfoService
{
    /// <summary>
    /// プロセス名を取得する。
    /// </summary>
    string GetProcessName(int pid);
}
