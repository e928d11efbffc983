/*
 * Keeps a heat-map control and a results grid in step with a HostScanViewModel. When the
 * DataContext changes, the old model's events are detached and the new model's attached, and the
 * heat map is given the new model's Cells. A click on a heat-map cell selects that host in the
 * model, then selects and scrolls to the matching grid row.
 */
using NetProbe.App.ViewModels;
using NetProbe.Core.Models;
using System.Windows.Controls;

namespace NetProbe.App.Views;

public partial class HostScanView : System.Windows.Controls.UserControl
{
    public HostScanView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is HostScanViewModel old)
        {
            old.HeatMapChanged -= OnHeatMapChanged;
            // Detaching here before attaching below keeps a swap from one model to another from
            // subscribing OnCellClicked twice.
            HeatMap.CellClicked -= OnCellClicked;
        }
        if (e.NewValue is HostScanViewModel vm)
        {
            vm.HeatMapChanged += OnHeatMapChanged;
            HeatMap.CellClicked += OnCellClicked;
            HeatMap.CellsSource = vm.Cells;
        }
    }

    void OnHeatMapChanged()
    {
        // CellsSource is reassigned before Refresh so the redraw uses whatever collection the
        // model's Cells holds now.
        if (DataContext is HostScanViewModel vm)
            HeatMap.CellsSource = vm.Cells;
        HeatMap.Refresh();
    }

    void OnCellClicked(string ip)
    {
        if (DataContext is HostScanViewModel vm)
        {
            vm.SelectHostByIp(ip);
            ScrollToHost(ip);
        }
    }

    void OnResultSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is HostScanViewModel vm && vm.SelectedHost is { } h)
            vm.SelectHostByIp(h.IpAddress);
    }

    void ScrollToHost(string ip)
    {
        // Linear search by IP address; if no row matches, the grid's selection and scroll position
        // are left unchanged.
        foreach (var item in ResultsGrid.Items)
        {
            if (item is ScannedHost h && h.IpAddress == ip)
            {
                ResultsGrid.SelectedItem = h;
                ResultsGrid.ScrollIntoView(h);
                return;
            }
        }
    }
}
