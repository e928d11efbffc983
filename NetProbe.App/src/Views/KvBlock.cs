/*
 * A horizontal label-value row. Setting Label or Value rebuilds two TextBlocks, the label with a
 * trailing colon and a wrapping value. A right click opens a menu that copies either the value or
 * the whole pair to the clipboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NetProbe.App.Views;

public class KvBlock : StackPanel
{
    /// <summary>
    /// Both properties share OnChanged, so setting either one rebuilds the whole row.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(object), typeof(KvBlock),
            new PropertyMetadata(null, OnChanged));
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(object), typeof(KvBlock),
            new PropertyMetadata(null, OnChanged));

    public object Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public object Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public KvBlock()
    {
        Orientation = Orientation.Horizontal;
        Margin = new Thickness(0, 1, 0, 1);
        Cursor = Cursors.Hand;
        MouseRightButtonUp += OnRightClick;
    }

    static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is KvBlock kv) kv.Rebuild();
    }

    void Rebuild()
    {
        // Clearing first stops each rebuild from stacking another pair of TextBlocks onto the row.
        Children.Clear();
        // FindResource throws if the brush key can't be found in the element tree or application
        // resources. A null Label still renders as ": ", and a null Value as empty text.
        var label = new TextBlock
        {
            Text = Label?.ToString() + ": ",
            FontFamily = new FontFamily("Microsoft YaHei"),
            FontSize = 12,
            Foreground = (Brush)FindResource("SecondaryTextBrush")
        };
        var val = new TextBlock
        {
            Text = Value?.ToString() ?? "",
            FontFamily = new FontFamily("Cascadia Code, Consolas"),
            FontSize = 12,
            Foreground = (Brush)FindResource("PrimaryTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        Children.Add(label);
        Children.Add(val);
    }

    void OnRightClick(object sender, MouseButtonEventArgs e)
    {
        // A fresh menu is built and opened on every right click. The pair is copied in the same
        // "Label: Value" form the row displays, with null parts as empty.
        var menu = new ContextMenu();
        var copyVal = new MenuItem { Header = "复制值" };
        copyVal.Click += (_, _) => Clipboard.SetText(Value?.ToString() ?? "");
        var copyKv = new MenuItem { Header = "复制键值对" };
        copyKv.Click += (_, _) => Clipboard.SetText($"{Label}: {Value}");
        menu.Items.Add(copyVal);
        menu.Items.Add(copyKv);
        menu.IsOpen = true;
    }
}
