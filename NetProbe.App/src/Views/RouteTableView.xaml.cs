/*
 * Calls Initialize on each RouteTableViewModel that becomes the DataContext, including every later
 * replacement.
 */
using NetProbe.App.ViewModels;
using System.Windows.Controls;

namespace NetProbe.App.Views;

public partial class RouteTableView : System.Windows.Controls.UserControl
{
    public RouteTableView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is RouteTableViewModel vm)
                vm.Initialize();
        };
    }
}
