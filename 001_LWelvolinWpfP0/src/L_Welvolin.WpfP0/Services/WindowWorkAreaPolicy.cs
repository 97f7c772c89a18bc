using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 把窗口留在所在显示器的工作区里：加载后和每次拖动 / 缩放结束（WM_EXITSIZEMOVE）时，
/// 比工作区大就缩到工作区（不小于给定的最小宽高），越界就推回工作区内。
/// </summary>
internal static class WindowWorkAreaPolicy
{
    /// <summary>
    /// Sent when the user finishes dragging or resizing, so the window is re-clamped once per move,
    /// not on every intermediate position.
    /// </summary>
    private const int WmExitSizeMove = 0x0232;

    internal static void ClampOnLoaded(Window window, int minWidth, int minHeight)
    {
        window.Loaded += (_, _) =>
        {
            // 启动时停在屏幕外的透明窗口（静默启动 / 上次宽屏）不拉回工作区
            if (window.Opacity > 0 || window.ShowInTaskbar) Clamp(window, minWidth, minHeight);
            // The hook never sets handled and always returns zero, so the message still gets its
            // normal processing.
            HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                if (msg == WmExitSizeMove) Clamp(window, minWidth, minHeight);
                return IntPtr.Zero;
            });
        };
    }

    private static void Clamp(Window window, int minWidth, int minHeight)
    {
        try
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            var toDip = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice;
            // Maximized and minimized windows are left alone; with no handle or presentation
            // source yet there is nothing to measure.
            if (hwnd == IntPtr.Zero || toDip == null || window.WindowState != WindowState.Normal) return;
            var px = Forms.Screen.FromHandle(hwnd).WorkingArea;
            // WorkingArea is in device pixels; both corners are converted to DIPs to match
            // Width/Left. At 150% scaling, a 1920-pixel area becomes 1280 DIPs.
            var topLeft = toDip.Value.Transform(new Point(px.Left, px.Top));
            var bottomRight = toDip.Value.Transform(new Point(px.Right, px.Bottom));
            double workWidth = bottomRight.X - topLeft.X, workHeight = bottomRight.Y - topLeft.Y;
            // Never below the caller's minimum, even on a small screen: minimum 800, work area 700
            // and window 1000 give width 800.
            double width = Math.Min(window.ActualWidth, Math.Max(minWidth, workWidth));
            double height = Math.Min(window.ActualHeight, Math.Max(minHeight, workHeight));
            if (width < window.ActualWidth)
            {
                // MinWidth is lowered first so a larger window minimum cannot push the new Width
                // back up.
                window.MinWidth = Math.Min(window.MinWidth, width);
                window.Width = width;
            }
            if (height < window.ActualHeight)
            {
                window.MinHeight = Math.Min(window.MinHeight, height);
                window.Height = height;
            }
            // The right edge is pulled in first and the left bound applied last, so a window wider
            // than the area stays anchored at its left.
            window.Left = Math.Max(topLeft.X, Math.Min(window.Left, bottomRight.X - width));
            window.Top = Math.Max(topLeft.Y, Math.Min(window.Top, bottomRight.Y - height));
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[ui] 窗口工作区收拢失败（已忽略）：" + ex.Message);
        }
    }
}
