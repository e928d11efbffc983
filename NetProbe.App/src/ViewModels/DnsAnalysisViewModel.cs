/*
 * Collects DNS queries reported by an ETW-based capture, keeps the most recent 2000 in memory, and
 * exposes a filtered list and summary statistics for binding. Capture events are posted to the
 * dispatcher taken at construction, so the lists and counters are changed on that thread. Each new
 * record updates the counters and is appended to the filtered list if it passes the current type,
 * status and text filters. It also periodically rebuilds the slowest-domain, type and status
 * breakdowns. Changing any filter rebuilds the filtered list from the stored records.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using NetProbe.Capture.Dns;
using NetProbe.Core.Models;
using NetProbe.Core.Services;
using System.Windows.Threading;

namespace NetProbe.App.ViewModels;

public partial class DnsAnalysisViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Created on the first start and reused by later start/stop cycles.
    /// </summary>
    private IEtwDnsCapture? _capture;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Oldest-first buffer, capped at MaxRecords, that feeds both filter rebuilds and statistics.
    /// </summary>
    private readonly System.Collections.Generic.List<DnsQueryRecord> _allRecords = new();
    private const int MaxRecords = 2000;

    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _successCount;
    [ObservableProperty] private int _failCount;
    [ObservableProperty] private string _filterText = "";
    /// <summary>
    /// "全部" means no restriction; MatchesFilter skips the check for that value.
    /// </summary>
    [ObservableProperty] private string _typeFilter = "全部";
    [ObservableProperty] private string _statusFilter = "全部";
    [ObservableProperty] private string _errorText = "";

    public bool IsAdmin { get; } = AdminHelper.IsAdmin;
    public ObservableCollection<DnsQueryRecord> FilteredRecords { get; } = new();
    public ObservableCollection<DnsStatItem> TopSlow { get; } = new();
    public ObservableCollection<DnsStatItem> TypeStats { get; } = new();
    public ObservableCollection<DnsStatItem> StatusStats { get; } = new();

    public string[] TypeOptions { get; } = { "全部", "A", "AAAA", "CNAME", "MX", "TXT", "SRV", "HTTPS", "PTR", "NS" };
    public string[] StatusOptions { get; } = { "全部", "成功", "NXDOMAIN", "SERVFAIL", "无应答" };

    public DnsAnalysisViewModel()
    {
        // The thread that constructs the view model owns this dispatcher, and every capture
        // callback is posted to it.
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>
    /// A filter change rebuilds FilteredRecords from _allRecords instead of adjusting it
    /// incrementally.
    /// </summary>
    partial void OnFilterTextChanged(string value) { ApplyFilter(); }
    partial void OnTypeFilterChanged(string value) { ApplyFilter(); }
    partial void OnStatusFilterChanged(string value) { ApplyFilter(); }

    [RelayCommand]
    private void ToggleCapture() { if (IsRunning) StopCapture(); else StartCapture(); }

    [RelayCommand]
    private void ClearAll()
    {
        // Only data and counters are reset; a running capture keeps running.
        _allRecords.Clear();
        FilteredRecords.Clear();
        TopSlow.Clear();
        TypeStats.Clear();
        StatusStats.Clear();
        TotalCount = 0;
        SuccessCount = 0;
        FailCount = 0;
    }

    [RelayCommand]
    private static void RestartAsAdmin() { AdminHelper.RestartAsAdmin(); }

    [RelayCommand]
    private void ExportCsv()
    {
        // Exports the currently filtered rows, not the full buffer, under a timestamped file name.
        Helpers.CsvExporter.Export(FilteredRecords, $"dns_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            ("时间", r => r.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff")),
            ("域名", r => r.QueryName),
            ("类型", r => r.QueryType),
            ("应答", r => r.Result),
            ("耗时(ms)", r => r.DurationMs.ToString("F1")),
            ("进程", r => r.ProcessName),
            ("PID", r => r.ProcessId.ToString()),
            ("状态", r => r.Status));
    }

    private void StartCapture()
    {
        ErrorText = "";
        // Handlers are attached on every start and removed in StopCapture; ToggleCapture's
        // IsRunning check keeps starts and stops paired.
        _capture ??= new EtwDnsCapture(App.Services.GetRequiredService<IProcessInfoService>());
        _capture.QueryCaptured += OnQueryCaptured;
        _capture.Error += OnError;
        _capture.Start();
        IsRunning = true;
    }

    private void StopCapture()
    {
        // Nothing to stop if capture was never started.
        if (_capture == null) return;
        _capture.QueryCaptured -= OnQueryCaptured;
        _capture.Error -= OnError;
        _capture.Stop();
        IsRunning = false;
    }

    private void OnError(object? sender, string message)
    {
        // Posted to the UI thread so that ErrorText and the unsubscription are ordered with record
        // handling.
        _dispatcher.InvokeAsync(() =>
        {
            ErrorText = message;
            StopCapture();
        });
    }

    private void OnQueryCaptured(object? sender, DnsQueryRecord record)
    {
        _dispatcher.InvokeAsync(() =>
        {
            _allRecords.Add(record);
            // Once the buffer passes 2000, the oldest record is dropped, so the count stays at
            // MaxRecords from then on.
            if (_allRecords.Count > MaxRecords) _allRecords.RemoveAt(0);

            TotalCount = _allRecords.Count;
            // Incremental counting is exact only while the buffer is filling; trimmed records are
            // not subtracted here.
            if (record.Status == "成功") SuccessCount++; else FailCount++;

            // Once full, the counts are recomputed from the buffer on every record, e.g. 2000
            // records with 1900 successes give SuccessCount 1900 and FailCount 100.
            if (_allRecords.Count == MaxRecords)
            {
                SuccessCount = _allRecords.Count(r => r.Status == "成功");
                FailCount = TotalCount - SuccessCount;
            }

            if (MatchesFilter(record))
            {
                FilteredRecords.Add(record);
                // FilteredRecords is trimmed on its own: it drops its own oldest item, which need
                // not be the record just dropped from _allRecords.
                if (FilteredRecords.Count > MaxRecords)
                    FilteredRecords.RemoveAt(0);
            }
            // Stats refresh on every 50th record while filling; once full, TotalCount stays at
            // 2000, a multiple of 50, so they refresh on every record.
            if (TotalCount % 50 == 0) UpdateStats();
        });
    }

    private bool MatchesFilter(DnsQueryRecord r)
    {
        if (TypeFilter != "全部" && r.QueryType != TypeFilter) return false;
        if (StatusFilter != "全部" && r.Status != StatusFilter) return false;
        // The text matches case-insensitively against domain, answer or process name, and one
        // match is enough to keep the record.
        if (!string.IsNullOrWhiteSpace(FilterText))
        {
            var text = FilterText;
            if (!r.QueryName.Contains(text, StringComparison.OrdinalIgnoreCase) &&
                !r.Result.Contains(text, StringComparison.OrdinalIgnoreCase) &&
                !r.ProcessName.Contains(text, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    private void ApplyFilter()
    {
        FilteredRecords.Clear();
        foreach (var r in _allRecords)
        {
            if (MatchesFilter(r))
                FilteredRecords.Add(r);
        }
    }

    private void UpdateStats()
    {
        TopSlow.Clear();
        // Top 10 domains by average duration, rounded to one decimal, counting only successful
        // queries with a positive duration.
        foreach (var s in _allRecords.Where(r => r.Status == "成功" && r.DurationMs > 0)
                     .GroupBy(r => r.QueryName)
                     .Select(g => new DnsStatItem { Label = g.Key, Value = Math.Round(g.Average(r => r.DurationMs), 1) })
                     .OrderByDescending(s => s.Value).Take(10))
            TopSlow.Add(s);

        TypeStats.Clear();
        // The type and status breakdowns count records per value, largest first.
        foreach (var s in _allRecords.GroupBy(r => r.QueryType)
                     .Select(g => new DnsStatItem { Label = g.Key, Value = g.Count() })
                     .OrderByDescending(s => s.Value))
            TypeStats.Add(s);

        StatusStats.Clear();
        foreach (var s in _allRecords.GroupBy(r => r.Status)
                     .Select(g => new DnsStatItem { Label = g.Key, Value = g.Count() })
                     .OrderByDescending(s => s.Value))
            StatusStats.Add(s);
    }

    public void Dispose()
    {
        StopCapture();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Label/value pair shared by the three statistics lists; Value holds either an average duration or
/// a count.
/// </summary>
public class DnsStatItem
{
    public string Label { get; init; } = "";
    public double Value { get; init; }
}
