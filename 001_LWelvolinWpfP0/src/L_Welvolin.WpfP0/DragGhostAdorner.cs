using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace L_Welvolin.WpfP0;

/// <summary>拖动快捷磁贴时跟随鼠标的半透明副本。</summary>
public sealed class DragGhostAdorner : Adorner
{
    private readonly VisualBrush _brush;
    private readonly Size _size;
    private Point _position;

    public DragGhostAdorner(UIElement adornedElement, FrameworkElement dragged) : base(adornedElement)
    {
        _brush = new VisualBrush(dragged) { Opacity = 0.7, Stretch = Stretch.None };
        _size = new Size(dragged.ActualWidth, dragged.ActualHeight);
        IsHitTestVisible = false;
    }

    public void SetPosition(Point position)
    {
        _position = position;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
        => dc.DrawRectangle(_brush, null, new Rect(new Point(_position.X - _size.Width / 2, _position.Y - _size.Height / 2), _size));
}
