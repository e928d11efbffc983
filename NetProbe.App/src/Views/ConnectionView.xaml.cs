/*
 * Code-behind for the connections list: it feeds ConnList from the view model's
 * FilteredConnections, copies the list's selection into SelectedConnection, and opens a
 * right-click menu whose actions copy, reveal or end the selected process. On each
 * DataContextChanged the handlers move to the new view model. The menu is built once, and its
 * actions read SelectedConnection when clicked rather than taking the clicked row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NetProbe.App.Controls;
using NetProbe.App.ViewModels;
using NetProbe.Core.Models;

namespace NetProbe.App.Views;

public partial class ConnectionView : UserControl
{
    private ContextMenu? _contextMenu;

    public ConnectionView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        BuildContextMenu();
    }

    /// <summary>
    /// Unhooking the old view model first keeps each handler attached only once, so swapping view
    /// models never fires them twice.
    /// </summary>
    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ConnectionViewModel oldVm)
        {
            oldVm.ListChanged -= OnListChanged;
            ConnList.SelectionChanged -= OnSelectionChanged;
            ConnList.RightClicked -= OnRightClicked;
        }
        if (e.NewValue is ConnectionViewModel vm)
        {
            vm.ListChanged += OnListChanged;
            ConnList.SelectionChanged += OnSelectionChanged;
            ConnList.RightClicked += OnRightClicked;
            ConnList.ItemsSource = vm.FilteredConnections;
        }
    }

    /// <summary>
    /// Rereads FilteredConnections, then refreshes ConnList even when no view model is attached.
    /// </summary>
    private void OnListChanged()
    {
        if (DataContext is ConnectionViewModel vm)
            ConnList.ItemsSource = vm.FilteredConnections;
        ConnList.Refresh();
    }

    private void OnSelectionChanged(ConnectionEntry entry)
    {
        if (DataContext is ConnectionViewModel vm)
            vm.SelectedConnection = entry;
    }

    private void BuildContextMenu()
    {
        _contextMenu = new ContextMenu();

        var copyPidItem = new MenuItem { Header = "复制 PID" };
        copyPidItem.Click += (_, _) => CopyPid();

        var copyRemoteItem = new MenuItem { Header = "复制远端地址" };
        copyRemoteItem.Click += (_, _) => CopyRemote();

        var openFolderItem = new MenuItem { Header = "打开所在目录" };
        openFolderItem.Click += (_, _) => OpenFolder();

        var killItem = new MenuItem { Header = "结束进程", Foreground = Brushes.IndianRed };
        killItem.Click += (_, _) => KillProcess();

        _contextMenu.Items.Add(copyPidItem);
        _contextMenu.Items.Add(copyRemoteItem);
        _contextMenu.Items.Add(openFolderItem);
        _contextMenu.Items.Add(new Separator());
        _contextMenu.Items.Add(killItem);
    }

    private void OnRightClicked(ConnectionEntry entry, Point screenPos)
    {
        if (_contextMenu is null) return;
        // 不需要改 DataContext — Click 回调通过 SelectedConnection 取得操作目标。
        _contextMenu.PlacementTarget = ConnList;
        _contextMenu.IsOpen = true;
    }

    private ConnectionEntry? Selected =>
        (DataContext as ConnectionViewModel)?.SelectedConnection;

    private void CopyPid()
    {
        if (Selected is { } e)
            Clipboard.SetText(e.ProcessId.ToString());
    }

    private void CopyRemote()
    {
        if (Selected is { } e)
            Clipboard.SetText(e.RemoteDisplay);
    }

    private void OpenFolder()
    {
        // Only a non-empty path that exists on disk is opened; /select makes Explorer highlight
        // the file, and the quotes keep a path with spaces as one argument.
        if (Selected?.ProcessPath is { Length: > 0 } p && File.Exists(p))
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{p}\"");
    }

    /// <summary>
    /// Reads Selected once, so the process that is confirmed and the process that is killed match
    /// even if the selection changes while the dialog is open.
    /// </summary>
    private async void KillProcess()
    {
        var entry = Selected;
        // An empty selection or a PID of 4 or below is refused without showing a dialog.
        if (entry is null || entry.ProcessId <= 4) return;

        var confirmed = await MainWindow.Dialog.ShowConfirm(
            "结束进程",
            $"确定要结束进程 {entry.ProcessName} (PID: {entry.ProcessId}) 吗？");

        if (!confirmed) return;

        try
        {
            // Errors such as an exited process or denied access are shown in an alert instead of
            // escaping this async void handler.
            System.Diagnostics.Process.GetProcessById(entry.ProcessId).Kill();
        }
        catch (Exception ex)
        {
            await MainWindow.Dialog.ShowAlert("错误", $"无法结束进程: {ex.Message}");
        }
    }
}
