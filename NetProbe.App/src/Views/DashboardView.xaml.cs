/*
 * Code-behind for the dashboard view, which only loads its XAML.
 */
using System.Windows.Controls;
using NetProbe.App.ViewModels;

namespace NetProbe.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
