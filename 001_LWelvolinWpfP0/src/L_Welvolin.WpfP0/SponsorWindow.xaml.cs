/*
 * Turns this window's title bar dark by setting a DWM window attribute once the native window
 * handle exists.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace L_Welvolin.WpfP0
{
    public partial class SponsorWindow : Window
    {
        public SponsorWindow()
        {
            InitializeComponent();
            // SourceInitialized is the first point where the native handle exists, so the
            // attribute can be applied before the window is first drawn.
            SourceInitialized += (_, _) => ApplyDarkTitleBar();
        }

        private void ApplyDarkTitleBar()
        {
            IntPtr h = new WindowInteropHelper(this).Handle;
            if (h == 0) return;
            int v = 1;
            // Passes 4 as the byte size of the int value, and the returned status is ignored.
            DwmSetWindowAttribute(h, 20, ref v, 4);
        }

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    }
}
