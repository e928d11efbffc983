/*
 * Code-behind for the DNS analysis view, which only loads its XAML.
 */
using System.Windows.Controls;
using NetProbe.App.ViewModels;

namespace NetProbe.App.Views;

public partial class DnsAnalysisView : UserControl
{
    public DnsAnalysisView()
    {
        InitializeComponent();
    }
}
