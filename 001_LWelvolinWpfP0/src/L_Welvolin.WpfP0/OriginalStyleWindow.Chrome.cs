/*
 * Exports a diagnostic package and styles the window from saved settings. The export asks for a
 * target path, captures inputs, hands them to an async runner and reports progress in the status
 * text. It then optionally reveals the zip in Explorer. The chrome helpers set native window
 * attributes through DWM on this window's handle. The theme helpers read AppConfig and replace
 * shared brushes in the application resources, with the `_dark` field choosing between dark and
 * light palettes.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using CalleVel;
using L_Welvolin.WpfP0.Resources;
using Microsoft.Win32;
using System.IO;
using WinFormsKeys = System.Windows.Forms.Keys;
using WinFormsMouseButtons = System.Windows.Forms.MouseButtons;
using System.Management;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using L_Welvolin.WpfP0;
using CalleVel.Diagnostics;
using L_Welvolin.WpfP0.Models;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0
{
    public partial class OriginalStyleWindow
    {
        private async Task ExportDiagnosticPackAsync()
        {
            var dialog = new SaveFileDialog
            {
                Title = WpfStrings.OriginalStyleWindow_xaml_Title,
                Filter = WpfStrings.ZipFileFilter,
                DefaultExt = "zip",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = DiagnosticPackExporter.BuildFileName(WpfBackend.ReleaseVersion, DateTime.Now),
            };
            // ShowDialog returns a nullable bool, and only an explicit true continues, so
            // cancelling leaves the status text untouched.
            if (dialog.ShowDialog(this) != true) return;

            StatusText.Text = WpfStrings.FeedbackWindow_xaml_Text_5;
            try
            {
                // Capture, export and the prompt all sit inside the outer try, so a failure in any
                // of them ends up as the error status message rather than an exception.
                var inputs = DiagnosticPackCapture.Capture();
                var result = await DiagnosticPackRunner.ExportAsync(dialog.FileName, inputs);
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_88 + Path.GetFileName(result.ZipPath);
                var answer = System.Windows.MessageBox.Show(this,
                    WpfStrings.L("诊断包已导出，是否打开所在文件夹？", "Diagnostic package exported. Open containing folder?"),
                    "L-Welvolin", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (answer == MessageBoxResult.Yes)
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = "/select,\"" + result.ZipPath + "\"",
                            UseShellExecute = true,
                        });
                    }
                    catch
                    {
                        // 用户环境可能没有 Explorer；导出已成功，打开文件夹仅是附加动作。
                    }
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_89 + ex.Message;
            }
        }

        private void ApplyRoundedCorners()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                // Attribute 33 takes an int preference, and the final argument 4 is the byte size
                // of that int.
                const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
                const int DWMWCP_ROUND = 2;
                int pref = DWMWCP_ROUND;
                // Win11 Build 22000+ 支持；旧系统返回非零但静默忽略
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, 4);
            }
            catch { /* Win10 不支持，静默忽略 */ }
        }
        private static bool ResolveStartupDarkTheme()
        {
            try
            {
                if (AppConfig.Is("ui_theme_follow_system"))
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                    var value = key?.GetValue("AppsUseLightTheme");
                    // A missing key or a non-int value counts as dark, and 0 means apps use dark
                    // mode. For example, a value of 1 returns false, giving the light theme.
                    return value is not int light || light == 0;
                }
                // When the setting is unset, the default 1 yields dark, and any exception in the
                // lookup also falls back to dark.
                return AppConfig.Get("ui_dark_theme", 1) != 0;
            }
            catch { return true; }
        }
        internal static void ApplySavedAccent()
        {
            try
            {
                var hex = AppConfig.GetString("ui_accent_color", null);
                if (string.IsNullOrWhiteSpace(hex)) return;
                // Both the color and the brush are replaced so resources bound to either one show
                // the same accent.
                var color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                Application.Current.Resources["AccentColor"] = color;
                Application.Current.Resources["AccentBrush"] = new SolidColorBrush(color);
            }
            catch { /* 无效色值回退默认蓝，避免配置文件损坏阻断启动 */ }
        }

        private static void MigrateButtonOpacityDefault()
        {
            // The v2 flag makes the rewrite one-shot, but it is only written when the rewrite
            // happens. A stored value below 100 is kept, and the check repeats on later runs.
            if (AppConfig.Is("ui_button_opacity_v2")) return;
            if (AppConfig.Get("ui_button_opacity", 100) >= 100)
            {
                AppConfig.Set("ui_button_opacity", 60);
                AppConfig.Set("ui_button_opacity_v2", 1);
                AppConfig.Flush();
            }
        }

        internal void ApplyButtonOpacity()
        {
            // Maps a 0–100 percentage to a 0–255 alpha with integer division: the default 60 gives
            // 60*255/100 = 153, and out-of-range values are clamped first.
            var alpha = (byte)(Math.Clamp(AppConfig.Get("ui_button_opacity", 60), 0, 100) * 255 / 100);
            var fillColor = _dark ? Color.FromArgb(alpha, 42, 48, 56) : Color.FromArgb(alpha, 232, 236, 242);
            // The hover shade is lighter than the fill in dark mode and darker in light mode, so
            // hover stays visible at the same alpha.
            var hoverColor = _dark ? Color.FromArgb(alpha, 54, 61, 71) : Color.FromArgb(alpha, 221, 226, 234);
            Application.Current.Resources["ControlBrush"] = new SolidColorBrush(fillColor);
            Application.Current.Resources["ControlHoverBrush"] = new SolidColorBrush(hoverColor);
        }

        internal void ApplyDockOpacity()
        {
            // Same percentage-to-alpha mapping; the default 70 gives 178.
            var alpha = (byte)(Math.Clamp(AppConfig.Get("ui_dock_opacity", 70), 0, 100) * 255 / 100);
            var rgb = _dark ? Color.FromRgb(22, 26, 32) : Colors.White;
            Application.Current.Resources["DockBrush"] = new SolidColorBrush(
                Color.FromArgb(alpha, rgb.R, rgb.G, rgb.B));
        }

        private void UpdateTitleIcon()
        {
            // The icon is slightly faded in the light theme, and the check skips the step when the
            // image element is not available.
            if (TitleIconImage != null) TitleIconImage.Opacity = _dark ? 1 : 0.88;
        }

        private void ApplyDarkTitleBar(bool dark)
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                int on = dark ? 1 : 0;
                // Attribute 20 is tried first; a nonzero HRESULT means it was not accepted, so the
                // same value is sent under 19.
                if (DwmSetWindowAttribute(hwnd, 20, ref on, 4) != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref on, 4);  // 旧版 Win10 属性 ID
            }
            catch { /* 非 Win10/11 环境忽略 */ }
        }
    }
}
