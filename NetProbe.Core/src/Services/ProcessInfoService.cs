using System.Diagnostics;

namespace NetProbe.Core.Services;

public class ProcessInfoService : IProcessInfoService
{
    public string GetProcessName(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // An unknown pid, or a process that exits before its name is read, gives an empty
            // name.
            return "";
        }
    }
}
