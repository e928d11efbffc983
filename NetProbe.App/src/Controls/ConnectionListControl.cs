/*
 * Draws a grouped, scrollable table of connection entries by hand into a single child
 * DrawingVisual, so no per-row elements exist. A new ItemsSource is flattened into a list of
 * display rows, with a header row for each run of entries that share a process name and entry rows
 * omitted for collapsed runs. Rendering, hit testing and the scroll bar all walk that same list,
 * summing row heights to find positions. The scroll offset and total content height are computed
 * during render and reused by the mouse handlers until the next redraw. Selection is kept as an
 * index into the source list, not into the display rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NetProbe.App.Helpers;
using NetProbe.Core.Models;

namespace NetProbe.App.Controls;

public class ConnectionListControl : FrameworkElement
{
    private const double RowHeight = 28, HeaderHeight = 32;
    private const double ScrollBarWidth = 8;
    private const double IconSize = 16;

    /// <summary>
    /// A row is a group header exactly when GroupName is set; entry rows carry the entry and its
    /// position in the source list as OriginalIndex, while headers keep the default of -1 and never
    /// match a selection.
    /// </summary>
    private record DisplayRow(ConnectionEntry? Entry, string? GroupName, int GroupCount, string ProcessPath, bool IsCollapsed, int OriginalIndex = -1)
    {
        public bool IsGroupHeader => GroupName != null;
        public double Height => IsGroupHeader ? GroupHeaderHeight : RowHeight;
    }

    private System.Collections.Generic.List<DisplayRow> _displayRows = new();
    private int _selectedIndex = -1;
    private readonly System.Collections.Generic.HashSet<string> _collapsedGroups = new();
    private const double GroupHeaderHeight = 26;

    public ConnectionListControl()
    {
        _visual = new DrawingVisual();
        AddVisualChild(_visual);
        ClipToBounds = true;
        Focusable = true;
        // Subscribed only while shown, so the static event does not keep discarded controls alive.
        Action<bool> onThemeChanged = _ => InvalidateVisual();
        Loaded += (_, _) => App.ThemeChanged += onThemeChanged;
        Unloaded += (_, _) => App.ThemeChanged -= onThemeChanged;
    }

    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(object), typeof(ConnectionListControl),
        new PropertyMetadata(null, (d, _) => ((ConnectionListControl)d).OnItemsChanged()));

    public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

    public event System.Action<ConnectionEntry>? SelectionChanged;
    public event System.Action<ConnectionEntry, Point>? RightClicked;

    public void Refresh() => InvalidateVisual();

    private IReadOnlyList<ConnectionEntry>? _items;

    private void OnItemsChanged()
    {
        // A source that is not an IReadOnlyList of ConnectionEntry is treated as empty, so nothing
        // but the column header is drawn. The selection follows its entry into the new list.
        var selected = _items != null && _selectedIndex >= 0 && _selectedIndex < _items.Count ? _items[_selectedIndex] : null;
        _items = ItemsSource as IReadOnlyList<ConnectionEntry>;
        // The previously selected entry is looked up by equality, as List.IndexOf defines it, and
        // the selection is cleared if it is no longer present.
        _selectedIndex = selected == null || _items == null ? -1 : _items.ToList().IndexOf(selected);
        RebuildDisplayRows();
        InvalidateVisual();
    }

    /// <summary>
    /// Only consecutive entries with the same process name form one group, so a name that appears
    /// in two separate runs gets two headers. Both runs share one collapsed flag because collapse
    /// state is keyed by name. For example, items [a, a, b] with b collapsed give rows: header a
    /// (2), entry 0, entry 1, header b (1).
    /// </summary>
    private void RebuildDisplayRows()
    {
        _displayRows = new();
        if (_items == null || _items.Count == 0) return;

        string? currentGroup = null;
        for (int i = 0; i < _items.Count; i++)
        {
            var e = _items[i];
            if (e.ProcessName != currentGroup)
            {
                int count = 0;
                // Counts the length of the current run, so the header shows the full count even
                // when its entries are hidden.
                for (int j = i; j < _items.Count && _items[j].ProcessName == e.ProcessName; j++) count++;
                bool collapsed = _collapsedGroups.Contains(e.ProcessName);
                _displayRows.Add(new DisplayRow(null, e.ProcessName, count, e.ProcessPath ?? "", collapsed));
                currentGroup = e.ProcessName;
            }
            if (!_collapsedGroups.Contains(e.ProcessName))
            {
                _displayRows.Add(new DisplayRow(e, null, 0, "", false, i));
            }
        }
    }

    /// <summary>
    /// Flips the group between collapsed and expanded: Remove fails only when the name was absent,
    /// and in that case it is added. The set is never cleared, so collapse state survives changes
    /// to ItemsSource.
    /// </summary>
    private void ToggleGroup(string groupName)
    {
        if (!_collapsedGroups.Remove(groupName)) _collapsedGroups.Add(groupName);
        RebuildDisplayRows();
        InvalidateVisual();
    }

    private readonly DrawingVisual _visual;
    protected override int VisualChildrenCount => 1;
    protected override Visual? GetVisualChild(int index) => _visual;

    /// <summary>
    /// Under unbounded width or height (for example inside a ScrollViewer) the control asks for 400
    /// instead of infinity.
    /// </summary>
    protected override Size MeasureOverride(Size s) => new(double.IsInfinity(s.Width) ? 400 : s.Width, double.IsInfinity(s.Height) ? 400 : s.Height);

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The drawing goes into the child visual, whose content is replaced on each render; the
        // context passed in is not drawn on.
        using var visualContext = _visual.RenderOpen();
        Render(visualContext);
    }

    /// <summary>
    /// Scrollable range is the content height minus the area below the column header. For example,
    /// two group headers (26 each) and ten entries (28 each) give 332; at ActualHeight 232 the
    /// viewport is 200 and MaxScroll is 132.
    /// </summary>
    private double MaxScroll => Math.Max(0, _totalContentHeight - (ActualHeight - HeaderHeight));
    private double _totalContentHeight;
    private double _scrollOffset;
    private bool _isDraggingThumb;
    private double _dragStartY, _dragStartOffset;

    /// <summary>
    /// Column widths are fractions of the usable width and add up to 1.0.
    /// </summary>
    private static readonly (string, double)[] Columns =
    {
        ("进程", 0.2), ("PID", 0.07), ("协议", 0.06), ("本地端口", 0.08), ("远端", 0.46), ("状态", 0.13)
    };

    private void Render(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;

        // Brushes are looked up again on every render, so a theme change takes effect on the next
        // redraw.
        var bgBrush = FindBrush("CardBackgroundBrush");
        var headerBgBrush = FindBrush("ControlHeaderBrush");
        var headerTextBrush = FindBrush("SecondaryTextBrush");
        var textBrush = FindBrush("PrimaryTextBrush");
        var secondaryBrush = FindBrush("SecondaryTextBrush");
        var accentBrush = FindBrush("AccentBrush");
        var borderBrush = FindBrush("BorderBrush");
        var rowSelectBrush = FindBrush("RowSelectedBrush");
        var groupHeaderBg = FindBrush("ControlHeaderBrush");
        Pen edge = new(borderBrush, 0.5);

        dc.DrawRectangle(bgBrush, null, new Rect(0, 0, w, h));

        // Leaves room on the right for the scroll bar plus a 4-pixel margin; rows and columns stop
        // at this width.
        double usableW = w - ScrollBarWidth - 4;
        double[] colWidths = Columns.Select(c => c.Item2 * usableW).ToArray();

        dc.DrawRectangle(headerBgBrush, null, new Rect(0, 0, w, HeaderHeight));
        dc.DrawLine(edge, new Point(0, HeaderHeight), new Point(w, HeaderHeight));

        double x = 0;
        for (int i = 0; i < Columns.Length; i++)
        {
            var hText = MakeText(Columns[i].Item1, 12, UiTypeface, headerTextBrush, colWidths[i] - 12);
            dc.DrawText(hText, new Point(x + 6, (HeaderHeight - hText.Height) / 2));
            x += colWidths[i];
            if (i < Columns.Length - 1) dc.DrawLine(edge, new Point(x, 0), new Point(x, HeaderHeight));
        }

        if (_displayRows.Count == 0) return;

        // Recomputed on each render before the offset is clamped, so a list that shrank or a
        // taller window cannot leave the view scrolled past the end.
        _totalContentHeight = _displayRows.Sum(r => r.Height);
        _scrollOffset = Math.Clamp(_scrollOffset, 0, MaxScroll);

        // The clip keeps rows that are partly scrolled above the body from drawing over the column
        // header; the matching Pop comes after the loop.
        dc.PushClip(new RectangleGeometry(new Rect(0, HeaderHeight, w, h - HeaderHeight)));

        double y = HeaderHeight - _scrollOffset;
        for (int vi = 0; vi < _displayRows.Count; vi++)
        {
            var row = _displayRows[vi];
            // Rows entirely above the body are skipped but still advance y, and the loop stops at
            // the first row that starts below the bottom edge.
            if (y + row.Height < HeaderHeight) { y += row.Height; continue; }
            if (y > h) break;

            if (row.IsGroupHeader)
            {
                dc.DrawRectangle(groupHeaderBg, null, new Rect(0, y, usableW, GroupHeaderHeight));
                dc.DrawLine(edge, new Point(0, y + GroupHeaderHeight), new Point(usableW, y + GroupHeaderHeight));

                double gx = 4;
                var gText = MakeText(row.IsCollapsed ? "▶" : "▼", 9, UiTypeface, secondaryBrush, 14);
                dc.DrawText(gText, new Point(gx, y + (GroupHeaderHeight - gText.Height) / 2));

                var icon = GetIcon(row.ProcessPath);
                double ix = 18;
                if (icon != null) { dc.DrawImage(icon, new Rect(ix, y + 6, 14, 14)); ix += 18; }

                var nameText = MakeText(row.GroupName ?? "", 11.5, UiTypeface, textBrush, usableW * 0.5);
                dc.DrawText(nameText, new Point(ix, y + (GroupHeaderHeight - nameText.Height) / 2));

                var countText = MakeText($"({row.GroupCount})", 10, UiTypeface, accentBrush, 60);
                dc.DrawText(countText, new Point(ix + nameText.Width + 6, y + (GroupHeaderHeight - countText.Height) / 2));
            }
            else if (row.Entry is { } e)
            {
                // A selected entry inside a collapsed group has no row, so it stays selected but
                // is not highlighted.
                bool isSelected = row.OriginalIndex == _selectedIndex;

                if (isSelected)
                    dc.DrawRectangle(rowSelectBrush, null, new Rect(0, y, usableW, RowHeight));

                dc.DrawLine(edge, new Point(0, y + RowHeight), new Point(usableW, y + RowHeight));

                double cx = 0;
                for (int ci = 0; ci < Columns.Length; ci++)
                {
                    double cw = colWidths[ci];
                    var cellText = MakeText(GetCellText(e, ci), 12, UiTypeface, ci == 0 ? secondaryBrush : textBrush, cw - 12);
                    dc.DrawText(cellText, new Point(cx + 6, y + (RowHeight - cellText.Height) / 2));
                    cx += cw;
                    if (ci < Columns.Length - 1) dc.DrawLine(edge, new Point(cx, y), new Point(cx, y + RowHeight));
                }
            }
            y += row.Height;
        }

        dc.Pop();
        if (_totalContentHeight > h - HeaderHeight) DrawVerticalScrollBar(dc, w, h);
    }

    private static string GetCellText(ConnectionEntry e, int col) => col switch
    {
        0 => e.ProcessName,
        1 => e.ProcessId.ToString(),
        2 => e.Protocol,
        3 => e.LocalPort.ToString(),
        4 => e.RemoteDisplay,
        5 => e.State,
        _ => ""
    };

    /// <summary>
    /// The thumb height is in proportion to the visible share of the content, with a minimum of 30.
    /// With the numbers above (h 232), the track is 196, the thumb is about 118 and the travel is
    /// about 78, so an offset of 66 puts the thumb 39 pixels below the top of the track.
    /// </summary>
    private void DrawVerticalScrollBar(DrawingContext dc, double w, double h)
    {
        double trackX = w - ScrollBarWidth - 2;
        double trackH = h - HeaderHeight - 4;
        double trackY = HeaderHeight + 2;
        dc.DrawRoundedRectangle(FindBrush("ControlSubtleBrush"), null, new Rect(trackX, trackY, ScrollBarWidth, trackH), 4, 4);

        double thumbRatio = (h - HeaderHeight) / _totalContentHeight;
        double thumbH = Math.Max(30, trackH * thumbRatio);
        double scrollMax = MaxScroll;
        double thumbY = trackY + (scrollMax > 0 ? _scrollOffset / scrollMax * (trackH - thumbH) : 0);
        dc.DrawRoundedRectangle(FindBrush("ScrollThumbBrush"), null, new Rect(trackX, thumbY, ScrollBarWidth, thumbH), 4, 4);
    }

    /// <summary>
    /// Text is limited to one line and cut with an ellipsis. The width is kept at least 1 so that a
    /// column narrower than its 12-pixel padding still gives a positive width.
    /// </summary>
    private FormattedText MakeText(string text, double size, Typeface tf, Brush fg, double maxW)
        => new(text ?? "", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, size, fg, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxTextWidth = Math.Max(1, maxW), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };

    private static readonly Typeface UiTypeface = new("Microsoft YaHei");

    /// <summary>
    /// Falls back to gray when the key is missing or the resource is not a Brush.
    /// </summary>
    private static Brush FindBrush(string key)
        => Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;

    private static readonly Dictionary<string, ImageSource?> _iconCache = new();

    /// <summary>
    /// The cache is static and shared by every instance. A path whose extraction threw is stored as
    /// null, so it is tried only once.
    /// </summary>
    private static ImageSource? GetIcon(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (_iconCache.TryGetValue(path, out var cached)) return cached;
        try
        {
            var icon = IconHelper.ExtractIcon(path);
            _iconCache[path] = icon;
            return icon;
        }
        catch
        {
            _iconCache[path] = null;
            return null;
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        var pos = e.GetPosition(this);

        // Any press in the scroll-bar strip starts a drag, whether or not it lands on the thumb.
        // Capturing the mouse keeps move and release events coming when the pointer leaves the
        // control.
        if (pos.X >= ActualWidth - ScrollBarWidth - 4)
        {
            _isDraggingThumb = true;
            _dragStartY = pos.Y;
            _dragStartOffset = _scrollOffset;
            CaptureMouse();
            return;
        }

        var (idx, groupName) = HitTest(pos);
        if (groupName != null)
        {
            ToggleGroup(groupName);
            return;
        }
        // The index from the hit test is an index into the source list, and it is checked against
        // the current list before use.
        if (idx >= 0 && _items != null && idx < _items.Count)
        {
            _selectedIndex = idx;
            SelectionChanged?.Invoke(_items[idx]);
            InvalidateVisual();
        }
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonDown(e);
        var pos = e.GetPosition(this);
        var (idx, _) = HitTest(pos);
        if (idx >= 0 && _items != null && idx < _items.Count)
        {
            _selectedIndex = idx;
            SelectionChanged?.Invoke(_items[idx]);
            // The click point is passed in screen coordinates. Right-clicking a group header
            // neither toggles nor selects it.
            RightClicked?.Invoke(_items[idx], PointToScreen(pos));
            InvalidateVisual();
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_isDraggingThumb) return;
        var pos = e.GetPosition(this);
        // Repeats the thumb geometry from DrawVerticalScrollBar so that pointer movement maps onto
        // the scroll range. With the numbers above, a 39-pixel drag over 78 pixels of travel moves
        // the offset by 39 / 78 × 132 = 66. When the thumb fills the track there is no travel, and
        // the drag does nothing.
        double trackH = ActualHeight - HeaderHeight - 4;
        double thumbRatio = (ActualHeight - HeaderHeight) / _totalContentHeight;
        double thumbH = Math.Max(30, trackH * thumbRatio);
        double maxY = trackH - thumbH;
        if (maxY <= 0) return;
        _scrollOffset = Math.Clamp(_dragStartOffset + (pos.Y - _dragStartY) / maxY * MaxScroll, 0, MaxScroll);
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_isDraggingThumb)
        {
            _isDraggingThumb = false;
            ReleaseMouseCapture();
        }
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Wheel delta is positive when scrolling up, so subtracting it moves the view toward the
        // top; a standard notch of 120 scrolls 72 pixels. The event is left unhandled when
        // everything already fits, so a parent can scroll instead.
        if (_items == null || _totalContentHeight <= ActualHeight - HeaderHeight) return;
        _scrollOffset = Math.Clamp(_scrollOffset - e.Delta * 0.6, 0, MaxScroll);
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Converts the pointer to a content coordinate by adding the scroll offset, then walks the row
    /// heights in the order Render draws them. The result is the source index for an entry row, or
    /// the group name for a header. Points over the column header or below the last row return
    /// neither.
    /// </summary>
    private (int Index, string? GroupName) HitTest(Point pos)
    {
        if (pos.Y <= HeaderHeight) return (-1, null);
        double contentY = pos.Y - HeaderHeight + _scrollOffset;
        double ry = 0;
        for (int i = 0; i < _displayRows.Count; i++)
        {
            var r = _displayRows[i];
            if (contentY >= ry && contentY < ry + r.Height)
                return r.IsGroupHeader ? (-1, r.GroupName) : (r.OriginalIndex, null);
            ry += r.Height;
        }
        return (-1, null);
    }
}
