using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CalleVel.Hardware;
using CalleVel.Hardware.FanCurve;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 风扇曲线画布：温度轴 + 占空比（0–100%），拖动节点改温度与占空比。
/// 温度 0xFF 的点是固件表里的空位，不画、不拖，原样保留给下发。
/// </summary>
public sealed class FanCurveCanvas : FrameworkElement
{
    private const int TempMin = 20, TempMax = 100, Unused = 0xFF;
    private byte[] _temps = FanCurveDefaults.CpuTemperatures.ToArray();
    private int[] _duties = FanCurveDefaults.CpuDuties.ToArray();
    private int _dragIndex = -1;

    public FanCurveCanvas()
    {
        MinHeight = 150;
        Cursor = Cursors.Hand;
        ClipToBounds = true;
        Focusable = true;
    }

    internal event Action? Changed;

    internal bool IsDragging => _dragIndex >= 0;

    internal int[] Duties => (int[])_duties.Clone();

    internal byte[] Temperatures => (byte[])_temps.Clone();

    internal void Load(byte[]? temps, byte[]? duties)
    {
        if (temps == null || duties == null) return;
        int n = Math.Min(temps.Length, duties.Length);
        _temps = temps[..n];
        _duties = duties[..n].Select(d => Math.Clamp((int)d, 0, 100)).ToArray();
        InvalidateVisual();
    }

    /// <summary>五点协议：前 count 个点落在固定温度轴上。</summary>
    internal void LoadPoints(int count, int[] duties)
    {
        _temps = EcFanFivePoint.Temperatures.Take(count).Select(t => (byte)t).ToArray();
        _duties = duties.Take(_temps.Length).Select(d => Math.Clamp(d, 0, 100)).ToArray();
        InvalidateVisual();
    }

    private Rect Plot() => new(40, 12, Math.Max(10, ActualWidth - 52), Math.Max(10, ActualHeight - 38));

    private Point PointAt(int i, Rect plot) => new(
        plot.X + (Math.Clamp((int)_temps[i], TempMin, TempMax) - TempMin) * plot.Width / (TempMax - TempMin),
        plot.Y + plot.Height * (100 - _duties[i]) / 100);

    private IEnumerable<int> UsedPoints() => Enumerable.Range(0, _temps.Length).Where(i => _temps[i] != Unused);

    protected override void OnRender(DrawingContext dc)
    {
        var plot = Plot();
        bool dark = AppTheme.IsDark;
        var label = dark ? Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xAA, 0x1B, 0x20, 0x29);
        dc.DrawRectangle(new SolidColorBrush(dark ? Color.FromArgb(0x88, 0x16, 0x1B, 0x23) : Color.FromArgb(0xF2, 0xF5, 0xF7, 0xFA)),
            null, new Rect(0, 0, ActualWidth, ActualHeight));
        var gridPen = new Pen(new SolidColorBrush(dark ? Color.FromArgb(0x35, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x26, 0, 0, 0)), 1);
        for (int i = 0; i <= 4; i++)
        {
            double y = plot.Y + plot.Height * i / 4;
            dc.DrawLine(gridPen, new Point(plot.X, y), new Point(plot.Right, y));
            WaterCoolerCurveCanvas.DrawText(dc, (100 - i * 25) + "%", 2, y - 7, 10, label);
        }
        for (int i = 0; i <= 8; i++)
        {
            double x = plot.X + plot.Width * i / 8;
            dc.DrawLine(gridPen, new Point(x, plot.Y), new Point(x, plot.Bottom));
            WaterCoolerCurveCanvas.DrawText(dc, (TempMin + i * 10) + "°", x - 8, plot.Bottom + 6, 9, label);
        }
        var used = UsedPoints().ToList();
        var accent = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6));
        for (int k = 1; k < used.Count; k++)
            dc.DrawLine(new Pen(accent, 2), PointAt(used[k - 1], plot), PointAt(used[k], plot));
        var node = new SolidColorBrush(dark ? Color.FromArgb(0xCC, 0x16, 0x1B, 0x23) : Colors.White);
        foreach (int i in used)
        {
            var pt = PointAt(i, plot);
            dc.DrawEllipse(node, new Pen(accent, 2), pt, 5, 5);
            if (i == _dragIndex)
                WaterCoolerCurveCanvas.DrawText(dc, _temps[i] + "° " + _duties[i] + "%", pt.X - 26, pt.Y - 24, 10, label);
        }
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        var plot = Plot();
        var p = e.GetPosition(this);
        int best = -1;
        double bestD = 20 * 20;
        foreach (int i in UsedPoints())
        {
            var d = PointAt(i, plot) - p;
            if (d.LengthSquared <= bestD) { bestD = d.LengthSquared; best = i; }
        }
        if (best < 0) return;
        _dragIndex = best;
        Focus();
        CaptureMouse();
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (_dragIndex < 0 || e.LeftButton != MouseButtonState.Pressed) return;
        e.Handled = true;
        var plot = Plot();
        var p = e.GetPosition(this);
        int temp = (int)Math.Round(TempMin + (p.X - plot.X) * (TempMax - TempMin) / plot.Width);
        int duty = Math.Clamp((int)Math.Round((plot.Bottom - p.Y) * 100 / plot.Height), 0, 100);
        int lo = _dragIndex > 0 ? _temps[_dragIndex - 1] + 1 : TempMin;
        int hi = _dragIndex + 1 < _temps.Length && _temps[_dragIndex + 1] != Unused ? _temps[_dragIndex + 1] - 1 : TempMax;
        temp = Math.Clamp(temp, lo, Math.Max(lo, hi));
        if (temp == _temps[_dragIndex] && duty == _duties[_dragIndex]) return;
        _temps[_dragIndex] = (byte)temp;
        _duties[_dragIndex] = duty;
        Changed?.Invoke();
        InvalidateVisual();
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        if (_dragIndex < 0) return;
        _dragIndex = -1;
        e.Handled = true;
        ReleaseMouseCapture();
        Changed?.Invoke();
        InvalidateVisual();
    }
}
