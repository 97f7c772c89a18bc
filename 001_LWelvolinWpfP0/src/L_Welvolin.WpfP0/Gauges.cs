using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace L_Welvolin.WpfP0;

/// <summary>宽屏性能卡的读数控件：按 0–1 的比例作画，Animate 时平滑追到新比例。</summary>
public abstract class GaugeBase : FrameworkElement
{
    private static readonly DependencyProperty FractionProperty = DependencyProperty.Register(
        nameof(Fraction), typeof(double), typeof(GaugeBase),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool Animate { get; set; }

    protected double Fraction => (double)GetValue(FractionProperty);

    protected void MoveTo(double fraction)
    {
        fraction = double.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0;
        if (Animate)
            BeginAnimation(FractionProperty, new DoubleAnimation(fraction, TimeSpan.FromMilliseconds(400))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
        else
        {
            BeginAnimation(FractionProperty, null);
            SetValue(FractionProperty, fraction);
        }
    }

    protected Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;
}

/// <summary>圆角数值条。</summary>
public sealed class RoundedBar : GaugeBase
{
    public double Maximum { get; set; } = 100;

    public void SetValue(double value, double maximum) => MoveTo(maximum > 0 ? value / maximum : 0);

    protected override void OnRender(DrawingContext dc)
    {
        double r = ActualHeight / 2;
        dc.DrawRoundedRectangle(Res("TrackBrush"), null, new Rect(0, 0, ActualWidth, ActualHeight), r, r);
        double w = ActualWidth * Fraction;
        if (w > 0.5)
            dc.DrawRoundedRectangle(Res("AccentBrush"), null, new Rect(0, 0, Math.Max(w, ActualHeight), ActualHeight), r, r);
    }
}

/// <summary>风扇环：弧长按占空比（没有占空比时按转速/上限），中间写读数。</summary>
public sealed class RingGauge : GaugeBase
{
    private string _text = "--", _unit = "";

    public void SetValue(double value, double maximum, string unit, double? fraction = null)
    {
        _text = Math.Round(value).ToString(CultureInfo.InvariantCulture);
        _unit = unit;
        MoveTo(fraction ?? (maximum > 0 ? value / maximum : 0));
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        const double thickness = 10;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        double radius = Math.Max(1, Math.Min(ActualWidth, ActualHeight) / 2 - thickness / 2);
        dc.DrawEllipse(null, new Pen(Res("TrackBrush"), thickness), center, radius, radius);
        double f = Math.Min(Fraction, 0.9999);
        if (f > 0)
        {
            double a = f * 2 * Math.PI;
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(new Point(center.X, center.Y - radius), false, false);
                ctx.ArcTo(new Point(center.X + radius * Math.Sin(a), center.Y - radius * Math.Cos(a)),
                    new Size(radius, radius), 0, f > 0.5, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, new Pen(Res("AccentBrush"), thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, geo);
        }
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var value = new FormattedText(_text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"), 22, Res("TextBrush"), dpi);
        var unit = new FormattedText(_unit, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 11, Res("MutedBrush"), dpi);
        dc.DrawText(value, new Point(center.X - value.Width / 2, center.Y - value.Height / 2 - 6));
        dc.DrawText(unit, new Point(center.X - unit.Width / 2, center.Y + value.Height / 2 - 6));
    }
}
