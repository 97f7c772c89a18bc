/*
 * Posts toast requests to the UI dispatcher, where ShowCore closes any toast still showing, builds
 * a borderless topmost window sized to its text, places it near the bottom centre of the work area
 * and starts a timer that closes it. The shared _current and _timer fields only ever hold the
 * latest toast. They are changed only on the dispatcher thread, so the close-then-show order needs
 * no lock.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace L_Welvolin.WpfP0
{
    /// <summary>P0-style overlay toast: temporarily above all windows, auto-dismisses; only one at a time.</summary>
    internal static class ToastService
    {
        private static Window? _current;
        private static DispatcherTimer? _timer;

        internal static void Show(string text, bool isError = false)
        {
            // Empty or whitespace-only text shows nothing.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            var app = Application.Current;
            // With no Application.Current the request is dropped without error, and Show may be
            // called from any thread.
            app?.Dispatcher.BeginInvoke(() => ShowCore(text, isError));
        }

        private static void ShowCore(string text, bool failure)
        {
            try
            {
                // Stopping the previous timer keeps its Tick from firing against a toast that has
                // already been replaced.
                _timer?.Stop();
                _current?.Close();
                var border = new Border
                {
                    Background = new SolidColorBrush(failure
                        ? Color.FromArgb(230, 122, 31, 31)
                        : Color.FromArgb(230, 27, 32, 41)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(18, 10, 18, 10),
                    Child = new TextBlock
                    {
                        Text = text,
                        Foreground = Brushes.White,
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 520
                    }
                };

                var window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Topmost = true,
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    Content = border
                };
                // The window must be shown before it is positioned, because ActualWidth and
                // ActualHeight only hold measured sizes once it is shown. For example, a 400-wide
                // toast in a 1920-wide work area starting at 0 gets Left = 760.
                window.Show();

                // bottom-center of the primary work area
                var area = SystemParameters.WorkArea;
                window.Left = area.Left + (area.Width - window.ActualWidth) / 2;
                window.Top = area.Bottom - window.ActualHeight - 90;

                _current = window;
                // Errors stay up for 4 seconds and other messages for 2.2 seconds.
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(failure ? 4.0 : 2.2) };
                _timer.Tick += (_, _) =>
                {
                    _timer?.Stop();
                    // Clears _current only if it still points to this toast, so a newer toast's
                    // reference is never wiped.
                    if (ReferenceEquals(_current, window))
                    {
                        _current = null;
                    }
                    window.Close();
                };
                _timer.Start();
            }
            catch
            {
                // toast must never break the action
            }
        }
    }
}
