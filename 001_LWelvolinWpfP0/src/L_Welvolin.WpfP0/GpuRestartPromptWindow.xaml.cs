/*
 * Shows a modal prompt built from a format string and the given mode name, and records one of
 * three GpuPromptResult values. The Yes and No buttons both set DialogResult to true, so callers
 * must read Result to tell them apart. Cancel sets false. SourceInitialized sets a DWM attribute
 * on the native handle once it exists.
 */
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace L_Welvolin.WpfP0
{
    public partial class GpuRestartPromptWindow : Window
    {
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(
            nint hwnd,
            int attr,
            ref int value,
            int size);

        /// <summary>
        /// Keeps the enum's default value if the window closes without a button click.
        /// </summary>
        public GpuPromptResult Result { get; private set; }

        public GpuRestartPromptWindow(string modeName)
        {
            InitializeComponent();

            MessageText.Text =
                string.Format(
                    L_Welvolin.WpfP0.Resources.WpfStrings.GpuRestartPromptMessage,
                    modeName);

            SourceInitialized += (_, _) => ApplyDarkTitleBar();
        }

        private void Yes_Click(
            object sender,
            RoutedEventArgs e)
        {
            Result = GpuPromptResult.SwitchAndRestart;

            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        }

        private void No_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Like Yes, this reports true, so only Result tells the two choices apart.
            Result = GpuPromptResult.SwitchOnly;

            DialogResult = true;
        }

        private void Cancel_Click(
            object sender,
            RoutedEventArgs e)
        {
            Result = GpuPromptResult.Cancel;

            DialogResult = false;
        }

        private void ApplyDarkTitleBar()
        {
            var hwnd =
                new WindowInteropHelper(this).Handle;

            // Returns early when the handle is zero, meaning no native window exists yet.
            if (hwnd == 0)
                return;

            int enabled = 1;

            // Sets attribute 20 to 1. The size 4 is the byte size of the int passed by reference,
            // and the return code is ignored.
            DwmSetWindowAttribute(
                hwnd,
                20,
                ref enabled,
                4);
        }
    }
}
