/*
 * Renders an editable fan-duty-versus-temperature curve and lets the user drag its nodes with the
 * mouse. Load sorts and clamps incoming points into the private list. OnRender and the mouse
 * handlers share the same plot rectangle from Plot() and the same mapping in PointAt, so a node is
 * drawn where it is hit-tested. A left press picks the nearest node into _dragIndex and captures
 * the mouse. Moves then rewrite that point and raise Changed, and the release clears the drag and
 * raises Changed once more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

public sealed class WaterCoolerCurveCanvas : FrameworkElement
{
    /// <summary>
    /// Working copy of the curve, kept sorted by Temp so that neighbour indices bound a dragged
    /// node.
    /// </summary>
    private List<WaterCoolerCurvePoint> _points =
        WaterCoolerCurve.DefaultPoints.ToList();
    /// <summary>
    /// Index of the node being dragged, or -1 when no drag is active; OnRender also uses it to show
    /// the value label.
    /// </summary>
    private int _dragIndex = -1;

    public WaterCoolerCurveCanvas()
    {
        Height = 190;
        MinHeight = 150;
        Cursor = Cursors.Hand;
        ClipToBounds = true;
        Focusable = true;
    }

    internal event Action? Changed;

    /// <summary>
    /// Each point is copied with a with-expression, so callers get a snapshot that later drags do
    /// not change.
    /// </summary>
    internal IReadOnlyList<WaterCoolerCurvePoint> Points
        => _points.Select(p => p with { }).ToArray();

    internal void Load(IReadOnlyList<WaterCoolerCurvePoint>? points)
    {
        // Sorts by temperature and clamps each point to 30–100 °C and 0–100 % duty; a null
        // argument falls back to the defaults.
        _points = (points ?? WaterCoolerCurve.DefaultPoints)
            .OrderBy(p => p.Temp)
            .Select(p => new WaterCoolerCurvePoint(
                Math.Clamp(p.Temp, 30, 100),
                Math.Clamp(p.FanDuty, 0, 100)))
            .ToList();
        // A curve needs at least two points to draw a line, so an empty or single-point input is
        // replaced by the defaults.
        if (_points.Count < 2)
        {
            _points = WaterCoolerCurve.DefaultPoints.ToList();
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Plot area inside the control: 44 px left and 16 px top margin, with 16 px on the right and
    /// 30 px below for labels; the 10 px floor keeps divisions by W or H away from zero before
    /// layout.
    /// </summary>
    private (double X, double Y, double W, double H) Plot()
        => (44, 16, Math.Max(10, ActualWidth - 60), Math.Max(10, ActualHeight - 46));

    private Point PointAt(int index, (double X, double Y, double W, double H) plot)
    {
        // Maps 30–100 °C across the plot width; for example, 65 °C with W = 700 gives x = 44 + 35
        // × 700 / 70 = 394.
        double x = plot.X + (Math.Clamp(_points[index].Temp, 30, 100) - 30) * plot.W / 70;
        // Y is inverted so 100 % is at the top; for example, 75 % with H = 144 gives y = 16 + 144
        // × 25 / 100 = 52.
        double y = plot.Y + plot.H * (100 - Math.Clamp(_points[index].FanDuty, 0, 100)) / 100;
        return new Point(x, y);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var plot = Plot();
        bool dark = AppTheme.IsDark;
        var bg = dark
            ? Color.FromArgb(0x88, 0x16, 0x1B, 0x23)
            : Color.FromArgb(0xF2, 0xF5, 0xF7, 0xFA);
        var grid = dark
            ? Color.FromArgb(0x35, 0xFF, 0xFF, 0xFF)
            : Color.FromArgb(0x26, 0, 0, 0);
        var axis = dark
            ? Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)
            : Color.FromArgb(0x44, 0, 0, 0);
        var label = dark
            ? Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF)
            : Color.FromArgb(0xAA, 0x1B, 0x20, 0x29);
        var node = dark
            ? Color.FromArgb(0xCC, 0x16, 0x1B, 0x23)
            : Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
        dc.DrawRectangle(new SolidColorBrush(bg), null,
            new Rect(0, 0, ActualWidth, ActualHeight));
        var gridPen = new Pen(new SolidColorBrush(grid), 1);
        var axisPen = new Pen(new SolidColorBrush(axis), 1);
        // axes + labels
        for (int i = 0; i <= 4; i++)
        {
            // Five horizontal lines at 100, 75, 50, 25 and 0 %.
            double y = plot.Y + plot.H * i / 4;
            dc.DrawLine(gridPen, new Point(plot.X, y), new Point(plot.X + plot.W, y));
            DrawText(dc, (100 - i * 25) + "%", 3, y - 7, 10, label);
        }
        for (int i = 0; i <= 5; i++)
        {
            // Six vertical lines at 30, 44, 58, 72, 86 and 100 °, since 70 ° split into five steps
            // is 14 °.
            double x = plot.X + plot.W * i / 5;
            dc.DrawLine(gridPen, new Point(x, plot.Y), new Point(x, plot.Y + plot.H));
            DrawText(dc, (30 + i * 14) + "°", x - 8, plot.Y + plot.H + 8, 9, label);
        }
        dc.DrawRectangle(null, axisPen, new Rect(plot.X, plot.Y, plot.W, plot.H));
        if (_points.Count > 0)
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                // Joins the nodes in list order, which is temperature order; the figure is open
                // and unfilled.
                for (int i = 0; i < _points.Count; i++)
                {
                    var pt = PointAt(i, plot);
                    if (i == 0)
                    {
                        ctx.BeginFigure(pt, false, false);
                    }
                    else
                    {
                        ctx.LineTo(pt, true, false);
                    }
                }
            }
            dc.DrawGeometry(null,
                new Pen(new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)), 2), geo);
        }
        var nodeBorder = new SolidColorBrush(Color.FromRgb(0x60, 0xA5, 0xFA));
        for (int i = 0; i < _points.Count; i++)
        {
            var pt = PointAt(i, plot);
            dc.DrawEllipse(new SolidColorBrush(node), new Pen(nodeBorder, 2),
                pt, 5, 5);
            // Only the node being dragged shows its temperature and duty label.
            if (_dragIndex == i)
            {
                DrawText(dc, _points[i].Temp + "° " + _points[i].FanDuty + "%",
                    pt.X - 30, pt.Y - 26, 10, label);
            }
        }
    }

    internal static void DrawText(
        DrawingContext dc,
        string text,
        double x,
        double y,
        double size,
        Color color)
    {
        var ft = new FormattedText(
            text, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), size,
            new SolidColorBrush(color), 1);
        dc.DrawText(ft, new Point(x, y));
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        var plot = Plot();
        var p = e.GetPosition(this);
        int best = -1;
        // Only a node within 20 px of the click can be picked; squared distances avoid a square
        // root.
        double bestD = 20 * 20;
        for (int i = 0; i < _points.Count; i++)
        {
            var pt = PointAt(i, plot);
            double dx = pt.X - p.X;
            double dy = pt.Y - p.Y;
            double d = dx * dx + dy * dy;
            // Using <= makes a later node win a tie at equal distance.
            if (d <= bestD)
            {
                bestD = d;
                best = i;
            }
        }
        if (best >= 0)
        {
            _dragIndex = best;
            Focus();
            // Capturing the mouse keeps move and release events coming while the pointer is
            // outside the control.
            CaptureMouse();
            e.Handled = true;
            InvalidateVisual();
        }
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (_dragIndex < 0 || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        var plot = Plot();
        var p = e.GetPosition(this);
        // Inverse of PointAt; with W = 700 a pointer at x = 394 gives 30 + 350 × 70 / 700 = 65 °C.
        int temp = (int)Math.Round(30 + (p.X - plot.X) * 70 / plot.W,
            MidpointRounding.AwayFromZero);
        int duty = (int)Math.Round((plot.Y + plot.H - p.Y) * 100 / plot.H,
            MidpointRounding.AwayFromZero);
        temp = Math.Clamp(temp, 30, 100);
        // Keeps the node at least 2 °C away from each neighbour, so the list stays sorted and
        // nodes cannot cross.
        if (_dragIndex > 0)
        {
            temp = Math.Max(_points[_dragIndex - 1].Temp + 2, temp);
        }
        if (_dragIndex < _points.Count - 1)
        {
            temp = Math.Min(_points[_dragIndex + 1].Temp - 2, temp);
        }
        duty = Math.Clamp(duty, 0, 100);
        var point = new WaterCoolerCurvePoint(temp, duty);
        // Changed fires only when the rounded point actually differs, so sub-degree pointer jitter
        // sends no events.
        if (point != _points[_dragIndex])
        {
            _points[_dragIndex] = point;
            e.Handled = true;
            Changed?.Invoke();
            InvalidateVisual();
        }
        else
        {
            e.Handled = true;
        }
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        // Changed fires again on release, even if the node did not move, so listeners also get an
        // end-of-drag signal.
        if (_dragIndex >= 0)
        {
            _dragIndex = -1;
            e.Handled = true;
            ReleaseMouseCapture();
            Changed?.Invoke();
            InvalidateVisual();
        }
    }
}
