/*
 * Adds an attached boolean property that makes a TextBlock copy its text to the clipboard when
 * clicked. Setting it true wires the click handler and hand cursor, and setting it false unwires
 * them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NetProbe.App.Helpers;

public static class CopyOnClick
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(CopyOnClick),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only TextBlocks react; on any other element the value is stored but has no effect.
        if (d is not TextBlock tb) return;

        if (e.NewValue is true)
        {
            tb.Cursor = Cursors.Hand;
            tb.MouseLeftButtonDown += OnClick;
            tb.ToolTip = "点击复制";
        }
        else
        {
            tb.Cursor = null;
            tb.MouseLeftButtonDown -= OnClick;
        }
    }

    private static void OnClick(object sender, MouseButtonEventArgs e)
    {
        // Empty text and a lone dash are not copied, and any exception from the clipboard call is
        // swallowed.
        if (sender is TextBlock tb && !string.IsNullOrEmpty(tb.Text) && tb.Text != "-")
        {
            try { Clipboard.SetText(tb.Text); } catch { }
        }
    }
}
