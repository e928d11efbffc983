/*
 * Forwards the hop grid's selection to the view model. Whenever a HopRow becomes selected,
 * SelectHopCommand runs with it. Clearing the selection runs nothing.
 */
using NetProbe.App.ViewModels;
using System.Windows.Controls;
using System.Windows;

namespace NetProbe.App.Views;

public partial class QualityView : System.Windows.Controls.UserControl
{
    public QualityView()
    {
        InitializeComponent();
        HopGrid.SelectionChanged += OnHopSelectionChanged;
    }

    void OnHopSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HopGrid.SelectedItem is HopRow hop && DataContext is QualityViewModel vm)
            vm.SelectHopCommand.Execute(hop);
    }
}
