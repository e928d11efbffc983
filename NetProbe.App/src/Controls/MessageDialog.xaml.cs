using System.Windows;
using System.Windows.Controls;

namespace NetProbe.App.Controls;

/// <summary>Modal overlay inside MainWindow; the task completes when the user answers.</summary>
public partial class MessageDialog : UserControl
{
    private TaskCompletionSource<bool>? _answer;

    public MessageDialog()
    {
        InitializeComponent();
    }

    public Task<bool> ShowConfirm(string title, string message) => Show(title, message, true);

    public Task ShowAlert(string title, string message) => Show(title, message, false);

    private Task<bool> Show(string title, string message, bool withCancel)
    {
        // A dialog still open is answered "no" before the new one replaces it.
        _answer?.TrySetResult(false);
        _answer = new TaskCompletionSource<bool>();
        TitleText.Text = title;
        MessageText.Text = message;
        CancelButton.Visibility = withCancel ? Visibility.Visible : Visibility.Collapsed;
        Visibility = Visibility.Visible;
        return _answer.Task;
    }

    void OnOk(object sender, RoutedEventArgs e) => Close(true);
    void OnCancel(object sender, RoutedEventArgs e) => Close(false);

    void Close(bool result)
    {
        Visibility = Visibility.Collapsed;
        var answer = _answer;
        _answer = null;
        answer?.TrySetResult(result);
    }
}
