using System;

namespace NetProbe.Core.Models;

/// <summary>
/// Unset fields default to empty strings, zero, local creation time and the success status, so a
/// record counts as successful unless told otherwise.
/// </summary>
public record DnsQueryRecord
{
    // 序号
    public int Id { get; init; }

    // 时间
    public DateTime Timestamp { get; init; } = DateTime.Now;

    // 地址
    public string QueryName { get; init; } = "";

    // 类型
    public string QueryType { get; init; } = "";

    // 结果 (IP 或 错误信息)
    public string Result { get; init; } = "";

    // 状态 (成功/失败)
    public string Status { get; init; } = "成功";

    // 耗时
    public double DurationMs { get; init; } = 0;

    // 进程ID
    public int ProcessId { get; init; } = 0;

    // 进程名称
    public string ProcessName { get; init; } = "";
}
