// Stand-in for LiveChartsCore.SkiaSharpView.WPF.CartesianChart (package LiveChartsCore.SkiaSharpView.WPF, not served
// by the registry): it hands Series, XAxes and YAxes to LiveChartsCore's in-memory SKCartesianChart and shows the
// image it draws. No tooltips, legend or zooming.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : FrameworkElement
{
    private readonly SKCartesianChart _chart = new() { Background = SKColors.Transparent };
    /// <summary>
    /// Redraws every 500 ms, so changes can show up to half a second late. The library control
    /// redraws when the values it observes change.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private WriteableBitmap? _bitmap;

    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart), new PropertyMetadata(null, OnChartPropertyChanged));

    public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
        nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null, OnChartPropertyChanged));

    public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
        nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), new PropertyMetadata(null, OnChartPropertyChanged));

    public IEnumerable<ISeries>? Series { get => (IEnumerable<ISeries>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    public IEnumerable<ICartesianAxis>? XAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty); set => SetValue(XAxesProperty, value); }
    public IEnumerable<ICartesianAxis>? YAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty); set => SetValue(YAxesProperty, value); }

    public CartesianChart()
    {
        // Values and axis limits change without telling the control, so it redraws on a timer while shown.
        _timer.Tick += (_, _) => { if (IsVisible) Redraw(); };
        Loaded += (_, _) => { _timer.Start(); Redraw(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    private static void OnChartPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (CartesianChart)d;
        c._chart.Series = c.Series ?? [];
        c._chart.XAxes = c.XAxes ?? [];
        c._chart.YAxes = c.YAxes ?? [];
        c.Redraw();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Redraw();
    }

    private void Redraw()
    {
        int w = (int)ActualWidth, h = (int)ActualHeight;
        if (w <= 0 || h <= 0 || !IsLoaded) return;
        _chart.Width = w;
        _chart.Height = h;
        using var image = _chart.GetImage();
        if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
            _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);
        _bitmap.Lock();
        image.ReadPixels(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul), _bitmap.BackBuffer, _bitmap.BackBufferStride, 0, 0);
        _bitmap.AddDirtyRect(new Int32Rect(0, 0, w, h));
        _bitmap.Unlock();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_bitmap != null)
            dc.DrawImage(_bitmap, new Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight));
    }
}
