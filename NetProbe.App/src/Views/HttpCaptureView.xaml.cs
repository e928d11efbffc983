/*
 * Code-behind for the HTTP capture view; it only loads the XAML-defined content.
 */
using NetProbe.App.ViewModels;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NetProbe.App.Views;

public partial class HttpCaptureView : System.Windows.Controls.UserControl
{
    public HttpCaptureView() { InitializeComponent(); }
}
