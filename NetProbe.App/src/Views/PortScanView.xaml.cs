/*
 * Code-behind for the port scan view; it only loads its XAML content.
 */
using NetProbe.App.ViewModels;
using System.Windows.Controls;

namespace NetProbe.App.Views;

public partial class PortScanView : System.Windows.Controls.UserControl
{
    public PortScanView()
    {
        InitializeComponent();
    }
}
