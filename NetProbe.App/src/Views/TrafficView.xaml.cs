/*
 * Code-behind for the traffic view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace NetProbe.App.Views;

public partial class TrafficView : System.Windows.Controls.UserControl
{
    public TrafficView()
    {
        InitializeComponent();
    }
}
