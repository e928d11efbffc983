/*
 * Holds a snapshot of host details (machine, OS, user, active adapter and its connection state,
 * CPU, memory, GPU) as an immutable record compared by value.
 */
namespace NetProbe.Core.Models;

/// <summary>
/// GpuName defaults to "-", while AdapterDesc and AdapterSpeed default to empty strings, so callers
/// may omit the last three.
/// </summary>
public record HostInfo(
    string MachineName,
    string OsVersion,
    string UserName,
    string ActiveAdapterName,
    bool IsConnected,
    string CpuName,
    string MemoryInfo,
    string GpuName = "-",
    string AdapterDesc = "",
    string AdapterSpeed = ""
)
{
    /// <summary>
    /// Each explicit property replaces the one the compiler would generate and is seeded from its
    /// matching parameter; init allows changes only at creation or through a with expression.
    /// </summary>
    public string MachineName { get; init; } = MachineName;
    public string OsVersion { get; init; } = OsVersion;
    public string UserName { get; init; } = UserName;
    public string ActiveAdapterName { get; init; } = ActiveAdapterName;
    public bool IsConnected { get; init; } = IsConnected;
    public string CpuName { get; init; } = CpuName;
    public string MemoryInfo { get; init; } = MemoryInfo;
    public string GpuName { get; init; } = GpuName;
    public string AdapterDesc { get; init; } = AdapterDesc;
    public string AdapterSpeed { get; init; } = AdapterSpeed;
}
