/*
 * Adds two pieces of behaviour to the window, plus a static on-screen display helper. The first
 * sends a "welcome" light effect to the light bar, logo or hinge channel, trying a local EC path
 * before the backend service. The second walks through checks and confirmations before ending
 * processes that hold the discrete GPU and then switching to an iGPU-only mode. The OSD helper
 * hands each request to the UI dispatcher and builds a small borderless toast. It replaces any
 * toast already shown and closes itself on a timer, using shared static window and timer fields.
 */
using System;
using System.Management;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using CalleVel.Hardware;
using CalleVel.Gpu;
using CalleVel.Gpu.NVidia;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;


namespace L_Welvolin.WpfP0
{
    public partial class OriginalStyleWindow : Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Only the three known topics can pass; any other topic gives allowed = false and returns
        /// early. Any exception is logged with its message and not rethrown, so callers never see a
        /// failure.
        /// </summary>
        private async Task TrigLogoAsync(string topic)
        {
            try
            {
                if (_backendProbe == null)
                {
                    return;
                }

                // The logo channel counts as supported if either the probed hardware or the local
                // lighting service reports support; the bar and hinge channels rely on the probe
                // alone.
                bool allowed = topic == "HidLightbar/Ctrl"
                    ? (_backendProbe?.SupportsLightbar == true)
                    : topic == "HidLightbar_Logo/Ctrl"
                        ? (_backendProbe?.Hw?.SupportsLogoLight == true || _services?.Lighting.LocalLogoSupported == true)
                        : topic == "HidLightbar_Hinge/Ctrl"
                            ? (_backendProbe?.SupportsHingeLight == true)
                            : false;
                // The shadow log entry is written before the allowed check, so it records refused
                // dispatches as well.
                if (string.Equals(topic, "HidLightbar_Logo/Ctrl", StringComparison.Ordinal))
                    _services?.Lighting.LogChannelShadow("HidLightbar_Logo/Ctrl", allowed, "wide-welcome", "dispatch");
                if (!allowed)
                {
                    return;
                }

                // The local path is tried only when there is no backend service and EC mode is
                // active. If the local apply fails or the topic has no local effect, control falls
                // through to the service calls below.
                if (_backendProbe?.Service == null && IsEcModeActive)
                {
                    string localFx = topic switch
                    {
                        "HidLightbar/Ctrl" => "Rainbow",
                        "HidLightbar_Logo/Ctrl" => "ColorMarquee",
                        "HidLightbar_Hinge/Ctrl" => "Rainbow",
                        _ => ""
                    };
                    if (localFx.Length > 0 && _services is { } localSvc &&
                        localSvc.Lighting.TryApplyLocalLightChannel(topic, localFx, true, 4, 2, -1,
                            out _))
                    {
                        Logger.WriteLine($"[welcome] {topic} 本地迎宾已下发");
                        return;
                    }
                }

                // A false result from the service setter is not logged; only success is logged.
                bool ok = topic switch
                {
                    "HidLightbar/Ctrl" => await SetLightbarEffectServiceAsync("Rainbow"),
                    "HidLightbar_Logo/Ctrl" => await SetLogoEffectServiceAsync("ColorMarquee"),
                    "HidLightbar_Hinge/Ctrl" => await SetHingeEffectServiceAsync("Rainbow"),
                    _ => false
                };
                if (ok)
                {
                    Logger.WriteLine($"[welcome] {topic} 后端迎宾已下发");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine($"[welcome] {topic} 失败：{ex.Message}");
            }
        }

        private enum BackendRoute { None, Gcu, Ec }

        /// <summary>
        /// Returns true only if every gate passes and the final SetIGpuOnlySaveMode call returns
        /// true. Each refusal, failed read or "No" answer returns false after any message it shows.
        /// The order matters: read dGPU apps, filter them, probe the display route, evaluate with
        /// forceConfirmed false, prompt, re-evaluate with forceConfirmed true, plan the kill,
        /// confirm the exact list, kill with elevation, then switch mode.
        /// </summary>
        private async Task<bool> PrepareForcedDgpuOccupancyAsync(string mode, bool occupancyAlreadyConfirmed)
        {
            var svc = WpfBackend.Service;
            if (svc == null)
                return false;
            if (!NvidiaGpuControl.TryGetActiveDgpuApplications(out var active))
            {
                MessageBox.Show(
                    WpfStrings.IgpuListReadFailed,
                    WpfStrings.OriginalStyleWindow_Text_14,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // The current process ID and session ID are passed so the filter can judge which
            // processes may be closed relative to this process.
            var closable = DgpuApplicationSafety.FilterClosable(
                active,
                Environment.ProcessId,
                System.Diagnostics.Process.GetCurrentProcess().SessionId);
            var route = await WmiDisplayRouteProbe.ProbeAsync().ConfigureAwait(true);
            // This first evaluation is a preflight with forceConfirmed false. It only decides
            // whether the switch is refused outright or needs a forced confirmation.
            var preflight = GpuScenarioGuard.Evaluate(
                route,
                occupancySnapshotAvailable: true,
                occupied: closable.Count > 0,
                forceConfirmed: false,
                userOverrideDgpuOwnsDisplay: false);

            if (preflight.Refused)
            {
                // Known refusal codes map to specific messages; any other or new code falls back
                // to the generic safety-failed text.
                var reason = preflight.RefusalReason switch
                {
                    "dgpu-owns-only-active-display" => WpfStrings.IgpuBlockOnlyDgpu,
                    "occupancy-snapshot-unavailable" => WpfStrings.IgpuBlockSnapshotUnavailable,
                    "display-route-unavailable" => WpfStrings.IgpuBlockRouteUnavailable,
                    _ => WpfStrings.IgpuBlockSafetyFailed
                };
                MessageBox.Show(reason, WpfStrings.MainWindow_xaml_Text_14, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // When no forced confirmation is needed, or nothing closable holds the dGPU, this
            // returns false without switching. The caller must treat false here as "nothing
            // forced", not as an error.
            if (!preflight.NeedsForceConfirmation || closable.Count == 0)
                return false;

            string list;
            // If the caller already confirmed occupancy, this first list prompt is skipped; list
            // is still assigned before its later use.
            if (!occupancyAlreadyConfirmed)
            {
                list = string.Join("\n", closable.Select(static app => app.ProcessName));
                var occupancyPrompt = preflight.DgpuOwnsOnlyActiveDisplay
                    ? $"{WpfStrings.IgpuWarningDgpuOnlyPrefix}{list}"
                    : $"{WpfStrings.IgpuWarningOccupiedPrefix}{list}";
                if (MessageBox.Show(
                        occupancyPrompt,
                        WpfStrings.MainWindow_xaml_Text_14,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            var acknowledgedAuthority = false;
            // When the dGPU drives the only active display, a second, error-level confirmation is
            // required. Its acceptance is passed on as the user override in the next evaluation.
            if (preflight.DgpuOwnsOnlyActiveDisplay)
            {
                if (MessageBox.Show(
                        WpfStrings.IgpuForceConfirm,
                        WpfStrings.OriginalStyleWindow_Text_14,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Error) != MessageBoxResult.Yes)
                {
                    return false;
                }
                acknowledgedAuthority = true;
            }

            // The re-check uses occupied true and forceConfirmed true; it must report
            // ForceAllowed, or the flow stops silently.
            var readyCheck = GpuScenarioGuard.Evaluate(
                route,
                occupancySnapshotAvailable: true,
                occupied: true,
                forceConfirmed: true,
                userOverrideDgpuOwnsDisplay: acknowledgedAuthority);
            if (readyCheck.Refused || !readyCheck.ForceAllowed)
                return false;

            // The kill plan can narrow the closable list, using ReadProcessImagePath to inspect
            // each process's image. An empty SafeToKill list is handled the same way as a refused
            // plan.
            var killPlan = DgpuForceKillPlanBuilder.TryPlan(
                closable,
                Environment.ProcessId,
                System.Diagnostics.Process.GetCurrentProcess().SessionId,
                forceConfirmed: true,
                readImagePath: ReadProcessImagePath);
            if (killPlan.Refused || killPlan.SafeToKill.Count == 0)
            {
                MessageBox.Show(WpfStrings.IgpuNoSafeProcesses, WpfStrings.OriginalStyleWindow_Text_14,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // The final prompt lists the plan's SafeToKill, which may be shorter than the list
            // shown in the first prompt.
            list = string.Join("\n", killPlan.SafeToKill.Select(static app => app.ProcessName));
            if (MessageBox.Show(
                    $"{WpfStrings.IgpuKillListPrefix}{list}{WpfStrings.ContinuePromptSuffix}",
                    WpfStrings.OriginalStyleWindow_Text_14,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }

            // ConfigureAwait(true) keeps the continuation on the UI thread, which the following
            // MessageBox calls and the service call rely on.
            var (terminated, result) = await ElevatedProcessKiller
                .KillWithElevationAsync(killPlan.SafeToKill)
                .ConfigureAwait(true);
            if (!terminated)
            {
                MessageBox.Show($"{WpfStrings.IgpuKillFailedPrefix}{result}", WpfStrings.OriginalStyleWindow_Text_14,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return await svc.SetIGpuOnlySaveMode(mode).ConfigureAwait(true);
        }
    }

    internal static class OsdService
    {
        private static Window? _window;
        private static DispatcherTimer? _timer;
        /// <summary>
        /// Counts toasts suppressed by the config switch over the process lifetime; it is only read
        /// inside the log message.
        /// </summary>
        private static int _suppressed;

        /// <summary>键盘当前保存的灯光模式标签（"hid:N" / "mcu:…" / 固件效果名）。</summary>
        internal static string LightingMode => WpfBackend.LoadLightChannelSettings("Keyboard/Ctrl", null).Effect;

        internal static void Show(string glyph, string title, string value)
        {
            ShowCoreDispatch(glyph, null, title, value);
        }

        internal static void ShowImage(ImageSource image, string title, string value)
        {
            ShowCoreDispatch(null, image, title, value);
        }

        /// <summary>
        /// If building the touchpad bitmap from the pack URI throws, the toast falls back to a text
        /// glyph with the same title and value.
        /// </summary>
        internal static void ShowTouchpad(string title, string value)
        {
            try
            {
                ShowImage(new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/Icons/icons8_touchpad_96.png", UriKind.Absolute)),
                    title, value);
            }
            catch
            {
                Show("\uE7C9", title, value);
            }
        }

        /// <summary>
        /// The enable check and the Application.Current check run on the caller's thread. When
        /// either fails, the toast is dropped; only the disabled case is logged.
        /// </summary>
        private static void ShowCoreDispatch(string? glyph, ImageSource? image, string title, string value)
        {
            if (CalleVel.AppConfig.Get("lm_osd_enabled", 1) == 0)
            {
                Logger.WriteError($"[osd] disabled by lm_osd_enabled=0（累计 {++_suppressed} 条：{title} {value}）");
                return;
            }
            var app = Application.Current;
            if (app is null)
            {
                return;
            }

            // BeginInvoke queues the work and returns at once, so Show returns before the toast
            // exists. Queued requests run in order, so the last one stays visible.
            app.Dispatcher.BeginInvoke(new Action(() => ShowCore(glyph, image, title, value)));
        }

        private static void ShowCore(string? glyph, ImageSource? image, string title, string value)
        {
            try
            {
                // Stopping the old timer and closing the old window first means a new toast
                // replaces the current one instead of stacking on it.
                _timer?.Stop();
                _window?.Close();

                // The text icon is built even when unused; text-like glyphs get size 20 and symbol
                // glyphs size 30.
                var icon = new TextBlock
                {
                    Text = glyph,
                    FontFamily = QuickGlyphs.Font(glyph),
                    FontSize = QuickGlyphs.IsText(glyph) ? 20 : 30,
                    FontWeight = QuickGlyphs.Weight(glyph),
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 16, 0)
                };
                var label = new TextBlock
                {
                    Text = title,
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0)
                };
                var figure = new TextBlock
                {
                    Text = value,
                    FontSize = 20,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                // Icon precedence: a supplied image, then the factory symbol, then the raw glyph
                // text if non-empty, otherwise no icon.
                if (image is not null)
                {
                    row.Children.Add(new Image
                    {
                        Source = image,
                        Width = 30,
                        Height = 30,
                        Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 16, 0)
                    });
                }
                else
                {
                    var symbol = QuickIconFactory.CreateForOsd(glyph, 30);
                    if (symbol is not null)
                    {
                        symbol.Margin = new Thickness(0, 0, 16, 0);
                        row.Children.Add(symbol);
                    }
                    else if (!string.IsNullOrEmpty(glyph))
                    {
                        row.Children.Add(icon);
                    }
                }
                row.Children.Add(label);
                row.Children.Add(figure);
                var card = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xD8, 0x1B, 0x20, 0x29)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(20, 12, 24, 12),
                    Child = row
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
                    Content = card,
                    IsHitTestVisible = false
                };
                // Position is set in Loaded because ActualWidth and ActualHeight are known only
                // after SizeToContent layout. For example, a 1920-wide work area and a 300-wide
                // toast give Left = 0 + (1920 − 300) / 2 = 810. Top sits 110 px above the
                // work-area bottom.
                window.Loaded += (_, _) =>
                {
                    var area = SystemParameters.WorkArea;
                    window.Left = area.Left + (area.Width - window.ActualWidth) / 2;
                    window.Top = area.Bottom - window.ActualHeight - 110;
                };
                window.Show();
                _window = window;

                // Each toast stays up for 1.7 seconds unless a newer toast replaces it sooner.
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.7) };
                _timer.Tick += (_, _) =>
                {
                    _timer?.Stop();
                    // Each tick closure holds its own window, so the shared field is cleared only
                    // if it still points to that window and not to a newer toast.
                    if (ReferenceEquals(_window, window)) _window = null;
                    window.Close();
                };
                _timer.Start();
            }
            catch (Exception ex)
            {
                // UI construction errors are logged by exception type and message and swallowed,
                // so a failed toast never reaches the caller.
                Logger.WriteError($"[osd] show failed: {ex.GetType().Name} {ex.Message}");
            }
        }

        /// <summary>
        /// Keys "touchpad" and "touchpadtoggle", in any letter case, use the touchpad image toast.
        /// Every other key uses the window's glyph for that key.
        /// </summary>
        internal static void ShowQuickSwitch(string key, bool on)
        {
            var label = QuickSwitchService.DisplayLabel(key);
            var state = on ? WpfStrings.StateOn : WpfStrings.StateOff;
            if (string.Equals(key, "touchpad", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "touchpadtoggle", StringComparison.OrdinalIgnoreCase))
            {
                ShowTouchpad(label, state);
                return;
            }
            Show(OriginalStyleWindow.QuickGlyph(key), label, state);
        }
    }
}
