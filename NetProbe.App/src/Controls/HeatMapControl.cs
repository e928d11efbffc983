using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NetProbe.App.ViewModels;

namespace NetProbe.App.Controls;

/// <summary>Grid of address cells coloured by scan state and latency; a click reports the cell's address.</summary>
public class HeatMapControl : FrameworkElement
{
    private const double Gap = 2;

    public static readonly DependencyProperty CellsSourceProperty = DependencyProperty.Register(
        nameof(CellsSource), typeof(IReadOnlyList<HeatMapCell>), typeof(HeatMapControl),
        new PropertyMetadata(null, (d, _) => ((HeatMapControl)d).InvalidateVisual()));

    public IReadOnlyList<HeatMapCell>? CellsSource
    {
        get => (IReadOnlyList<HeatMapCell>?)GetValue(CellsSourceProperty);
        set => SetValue(CellsSourceProperty, value);
    }

    public event Action<string>? CellClicked;

    public HeatMapControl()
    {
        ClipToBounds = true;
        Action<bool> onThemeChanged = _ => InvalidateVisual();
        Loaded += (_, _) => App.ThemeChanged += onThemeChanged;
        Unloaded += (_, _) => App.ThemeChanged -= onThemeChanged;
    }

    public void Refresh() => InvalidateVisual();

    protected override Size MeasureOverride(Size s) => new(double.IsInfinity(s.Width) ? 300 : s.Width, double.IsInfinity(s.Height) ? 300 : s.Height);

    /// <summary>A /24 fills 16 columns; larger ranges use 32 so the cells stay readable.</summary>
    private (int Columns, double Size) Layout(int count)
    {
        int cols = count <= 256 ? 16 : 32;
        int rows = (count + cols - 1) / cols;
        double size = Math.Min(ActualWidth / cols, rows > 0 ? ActualHeight / rows : 0);
        return (cols, Math.Max(0, size));
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(FindBrush("CardBackgroundBrush"), null, new Rect(RenderSize));
        var cells = CellsSource;
        if (cells == null || cells.Count == 0) return;

        var (cols, size) = Layout(cells.Count);
        if (size <= Gap) return;
        var selectPen = new Pen(FindBrush("AccentBrush"), 2);
        var textBrush = FindBrush("PrimaryTextBrush");
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        for (int i = 0; i < cells.Count; i++)
        {
            var cell = cells[i];
            var rect = new Rect(i % cols * size + Gap / 2, i / cols * size + Gap / 2, size - Gap, size - Gap);
            dc.DrawRoundedRectangle(CellBrush(cell), cell.IsSelected ? selectPen : null, rect, 3, 3);
            if (size < 20) continue;
            var text = new FormattedText(cell.Label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Microsoft YaHei"), Math.Min(11, size / 3), textBrush, dpi)
            { MaxTextWidth = rect.Width, MaxLineCount = 1, TextAlignment = TextAlignment.Center };
            dc.DrawText(text, new Point(rect.X, rect.Y + (rect.Height - text.Height) / 2));
        }
    }

    /// <summary>Alive cells go from green (under 20 ms) through amber (under 100 ms) to red.</summary>
    private static Brush CellBrush(HeatMapCell cell) => cell.Status switch
    {
        CellStatus.Alive when cell.LatencyMs >= 0 && cell.LatencyMs < 20 => FindBrush("SuccessBrush"),
        CellStatus.Alive when cell.LatencyMs >= 0 && cell.LatencyMs < 100 => FindBrush("WarningBrush"),
        CellStatus.Alive => FindBrush("ErrorBrush"),
        CellStatus.Scanning => FindBrush("ControlHeaderBrush"),
        CellStatus.Dead => FindBrush("ControlSubtleBrush"),
        _ => FindBrush("BorderBrush")
    };

    private static Brush FindBrush(string key)
        => Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        var cells = CellsSource;
        if (cells == null || cells.Count == 0) return;
        var (cols, size) = Layout(cells.Count);
        if (size <= 0) return;
        var pos = e.GetPosition(this);
        int col = (int)(pos.X / size), row = (int)(pos.Y / size);
        int index = row * cols + col;
        if (col < cols && index >= 0 && index < cells.Count)
            CellClicked?.Invoke(cells[index].IpAddress);
    }
}
