/*
 * Reacts to the compact window's keyboard and logo lighting controls and sends changes down one of
 * three keyboard paths: the per-key HID controller for "hid:N" tags, the EC path when
 * EcKeyboardActive is set, or the backend service. Whole keyboard applies are serialized by
 * _keyboardLightApplyLock, HID applies by _hidApplyLock, and a generation counter lets a later HID
 * apply cancel a pending background retry. The same partial also applies theme and background
 * settings and switches between this window and the wide MainWindow. Hidden windows give up their
 * rendering after a configurable delay. It also builds the overlay snapshot from sensor, hardware
 * and backend values, each with fallbacks.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Windows.Media;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.Gpu;
using CalleVel.Hardware;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using Process = System.Diagnostics.Process;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using PowerLineStatus = System.Windows.Forms.PowerLineStatus;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using SystemFonts = System.Windows.SystemFonts;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;

namespace L_Welvolin.WpfP0
{
    public partial class OriginalStyleWindow
    {
        [SuppressMessage("Design", "CA1031:Do not catch general exception types")]
        private async void KeyboardEffectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _syncingLighting is set while code changes the controls itself, so those changes are
            // not treated as user picks.
            if (_syncingLighting || KeyboardEffectCombo.SelectedItem is not ComboBoxItem item) return;
            var effect = item.Tag as string ?? "Single";

            // "hid:N" tags carry a HID mode number, e.g. "hid:3" gives 3, and a tag that won't
            // parse falls back to mode 1. With the switch on, the whole light is applied again,
            // and that path parses the tag itself. With the switch off, only the stored mode
            // changes and a config save is queued, and the device is left alone.
            if (effect.StartsWith("hid:", StringComparison.Ordinal))
            {
                // Slicing at 4 drops the "hid:" prefix without allocating a substring.
                var hidPart = effect.AsSpan()[4..];
                var hidMode = int.TryParse(hidPart, out var parsed) ? parsed : 1;
                if (KeyboardLightSwitch.IsChecked.GetValueOrDefault())
                {
                    await ApplyKeyboardLightAsync();
                }
                else if (WpfBackend.rgb != null)
                {
                    WpfBackend.rgb.KbHidMode = hidMode;
                    WpfBackend.rgb.QueueSaveConfig();
                }
                return;
            }
            // For non-HID effects, with the light off the choice is only remembered for the
            // channel, so it takes effect the next time the light is turned on.
            if (!KeyboardLightSwitch.IsChecked.GetValueOrDefault())
                SaveChannelEffect("Keyboard/Ctrl", effect);
            else
                await ApplyKeyboardLightAsync();
        }
        /// <summary>
        /// Calls are serialized on _hidApplyLock, and each one bumps _hidApplyGeneration. A retry
        /// scheduled by an earlier call therefore sees a newer generation and gives up. Only a
        /// failed power-on with allowRetry schedules a retry; a failed power-off never does.
        /// </summary>
        [SuppressMessage("Scalability", "MA0004:Use ConfigureAwait when awaiting a Task",
            Justification = "KBD light runs on the UI thread; parity pulse uses Dispatcher.InvokeAsync")]
        private async Task<bool> ApplyHidKeyboardAsync(
            int mode, bool on,
            bool allowRetry = true, bool showStatus = true)
        {
            await _hidApplyLock.WaitAsync();
            try
            {
                var generation = ++_hidApplyGeneration;
                var applied = await ApplyHidKeyboardCoreAsync(mode, on, showStatus);
                if (!applied && on && allowRetry)
                    ScheduleHidRetry(mode, generation);
                return applied;
            }
            finally
            {
                _hidApplyLock.Release();
            }
        }
        /// <summary>
        /// Fire-and-forget retry on the thread pool that touches only the controller and
        /// WpfBackend, never the UI controls. It exits early if there is no controller, it is
        /// already connected, or it is known to be unavailable. After 1.5 s it checks again, probes
        /// HID readiness when availability is still unknown, connects, then starts the mode and
        /// saves. Every exception is swallowed, so a failed retry leaves no status or log.
        /// </summary>
        private void ScheduleHidRetry(int mode, int generation)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var rgb = WpfBackend.rgb;
                    if (rgb == null || rgb.IsConnected
                        || rgb.ControllerAvailability == FeatureAvailability.Unavailable)
                        return;
                    await Task.Delay(1500);
                    // A newer apply, on or off, made during the delay means this retry would
                    // overwrite the user's later choice.
                    if (generation != _hidApplyGeneration
                        || rgb.IsConnected
                        || rgb.ControllerAvailability == FeatureAvailability.Unavailable)
                        return;
                    if (rgb.ControllerAvailability == FeatureAvailability.Unknown)
                        await rgb.EnsureHidReadyAsync();
                    if (!rgb.IsConnected && !rgb.Connect())
                        return;
                    // Checked again because the HID probe and Connect can take long enough for
                    // another apply to start.
                    if (generation != _hidApplyGeneration)
                        return;
                    rgb.ReInitCustomMode();
                    rgb.StartMode(mode);
                    WpfBackend.MarkKeyboardCustomStatusBaseline();
                    rgb.SaveConfig();
                }
                catch { }
            });
        }

        /// <summary>
        /// KbPowerOn is set to the requested state before any device work and set back on failure.
        /// Turning off connects if needed, stops the running effect, switches service power off
        /// only for connected non-NUC hardware, and saves. Turning on connects, switches service
        /// power on when the hardware reports it off, and clamps brightness. It then resets custom
        /// mode, marks the status baseline, and starts the mode before pushing brightness and
        /// saving. Status text is written only when showStatus is true.
        /// </summary>
        private async Task<bool> ApplyHidKeyboardCoreAsync(
            int mode, bool on, bool showStatus = true)
        {
            var rgb = WpfBackend.EnsurePerKeyRgb();
            if (rgb == null)
            {
                if (showStatus) StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_79;
                return false;
            }
            try
            {
                rgb.KbPowerOn = on;
                if (!on)
                {
                    // Short-circuit order: the HID readiness probe runs only when not connected,
                    // and Connect only when the probe fails.
                    if (!rgb.IsConnected && !await rgb.EnsureHidReadyAsync() && !rgb.Connect())
                    {
                        // A failed power-off puts the state back to on. During startup popup
                        // suppression the error is logged instead of shown.
                        rgb.KbPowerOn = true;
                        if (StartupPopupGate.SuppressAutomaticPopup)
                            Logger.WriteLine($"[startup] HID 关灯暂不可用，静默重试：{rgb.LastError}");
                        else if (showStatus)
                            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_80 + rgb.LastError;
                        return false;
                    }
                    rgb.StopCurrentEffect();
                    var hwOff = _backendProbe?.Hw;
                    if (_backendProbe?.Service != null && hwOff is
                    { IsConnected: true, IsNucUmiFamily: false })
                        await SetKeyboardPowerServiceAsync(false).ConfigureAwait(true);
                    rgb.SaveConfig();
                    if (showStatus) StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_81;
                    return true;
                }
                if (!rgb.IsConnected && !await rgb.EnsureHidReadyAsync() && !rgb.Connect())
                {
                    // While startup popups are suppressed, KbPowerOn keeps the requested "on"
                    // value and the failure is only logged, so a later retry can still bring the
                    // light up.
                    var suppressStartup = StartupPopupGate.SuppressAutomaticPopup;
                    if (!suppressStartup)
                    {
                        rgb.KbPowerOn = !on; // 恢复到失败之前的应用态
                        if (showStatus) StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_82 + rgb.LastError;
                    }
                    else Logger.WriteLine($"[startup] HID 暂不可用，静默重试：{rgb.LastError}");
                    return false;
                }
                var hw = _backendProbe?.Hw;
                if (_backendProbe?.Service != null && hw is
                { IsConnected: true, KeyboardPower: false, IsNucUmiFamily: false })
                    await SetKeyboardPowerServiceAsync(true).ConfigureAwait(true);
                // Keeps a stored value in range before it is sent, e.g. 0 becomes 1 and 150
                // becomes 100, so a power-on is never at zero brightness.
                rgb.Brightness = Math.Clamp(rgb.Brightness, 1, 100);
                WpfBackend.NotifyLightingUserIntent();
                rgb.ReInitCustomMode();
                WpfBackend.MarkKeyboardCustomStatusBaseline();
                rgb.KbHidMode = mode;
                rgb.StartMode(mode);
                rgb.ApplyBrightnessToDevice();
                rgb.SaveConfig();
                if (showStatus) StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_83 + mode;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception reverts KbPowerOn and returns false. A failed power-on can still
                // be retried by ApplyHidKeyboardAsync.
                rgb.KbPowerOn = !on;
                if (showStatus) StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_84 + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Holds _keyboardLightApplyLock around the whole apply. The HID branch then also takes
        /// _hidApplyLock inside it, so the locks are always taken keyboard-first.
        /// </summary>
        private async Task<bool> ApplyKeyboardLightAsync(
            bool powerOnly = false, bool showStatus = true)
        {
            await _keyboardLightApplyLock.WaitAsync();
            try
            {
                return await ApplyKeyboardLightCoreAsync(powerOnly, showStatus);
            }
            finally
            {
                _keyboardLightApplyLock.Release();
            }
        }

        /// <summary>
        /// Only for non-HID keyboards with probed hardware: asks the Lighting service to make the
        /// selected effect visible on the keyboard channel. Errors are ignored, and nothing happens
        /// when no services exist.
        /// </summary>
        private void EnsureKeyboardBrightnessOnPowerOn()
        {
            if (_backendProbe?.Hw == null) return;
            if (IsHidKeyboard()) return;
            try
            {
                var effect = (KeyboardEffectCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Single";
                _services?.Lighting.EnsureChannelVisible("Keyboard/Ctrl", effect);
            }
            catch { }
        }
        /// <summary>
        /// Returns false with no probe or no selected item. The path is picked in order: "hid:"
        /// tag, then EC keyboard, then backend service. powerOnly restores power and brightness
        /// without sending the effect again.
        /// </summary>
        async Task<bool> ApplyKeyboardLightCoreAsync(
            bool powerOnly = false, bool showStatus = true)
        {
            if (_backendProbe == null || KeyboardEffectCombo.SelectedItem is not ComboBoxItem item) return false;
            var on = KeyboardLightSwitch.IsChecked.GetValueOrDefault();
            var effect = item.Tag as string ?? "Single";
            // HID tag: "hid:N" -> ApplyHid.
            if (effect.StartsWith("hid:", StringComparison.Ordinal))
            {
                var hidPart = effect.AsSpan()[4..];
                var mode = int.TryParse(hidPart, out var parsed) ? parsed : 1;
                return await ApplyHidKeyboardAsync(mode, on, showStatus: showStatus);
            }
            if (EcKeyboardActive)
            {
                // On EC hardware the effect is remembered only after a successful power-on that
                // also applied the effect.
                if (on) EnsureKeyboardBrightnessOnPowerOn();
                var applied = ApplyEcKeyboard(effect, on);
                if (applied && on && !powerOnly)
                    SaveChannelEffect("Keyboard/Ctrl", effect);
                if (showStatus)
                    StatusText.Text = applied
                        ? (on ? WpfStrings.LightKeyboardOn : WpfStrings.OriginalStyleWindow_xaml_Text_81)
                        : WpfStrings.LightKeyboardFailed;
                return applied;
            }
            if (!on)
            {
                // Turning off through the service changes only power, so the stored effect
                // survives for the next power-on.
                var ok = await SetKeyboardPowerServiceAsync(false); // 只改电源, 不丢效果
                if (showStatus) StatusText.Text = ok ? WpfStrings.OriginalStyleWindow_xaml_Text_81 : WpfStrings.LightKeyboardFailed;
                return ok;
            }
            EnsureKeyboardBrightnessOnPowerOn();
            // A null hardware state counts as "not on", so power is requested unless the hardware
            // reports it already on.
            if (_backendProbe.Hw?.KeyboardPower != true
                && !await SetKeyboardPowerServiceAsync(true))
            {
                if (showStatus)
                    StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_85;
                return false;
            }
            if (powerOnly)
            {
                var service = _backendProbe.Service;
                if (service != null)
                {
                    // Maps 1..100 brightness to service levels 1..4 rounded to the nearest step:
                    // 100→4, 50→2, 37→1 (49/25), 38→2 (50/25), 1→0 which is clamped to 1. Unknown
                    // hardware brightness counts as 100.
                    var brightness = Math.Clamp(_backendProbe.Hw?.KeyboardBrightness ?? 100, 1, 100);
                    var value = Math.Clamp((brightness + 12) / 25, 1, 4);
                    await service.SetKeyboardBrightnessPreservingEffect(value).ConfigureAwait(true);
                }
                if (showStatus) StatusText.Text = WpfStrings.LightKeyboardOn;
                return true;
            }
            // The effect is remembered only when the service accepts it.
            var applied2 = await SetKeyboardEffectServiceAsync(effect);
            if (applied2)
                SaveChannelEffect("Keyboard/Ctrl", effect);
            if (showStatus)
                StatusText.Text = applied2 ? WpfStrings.LightKeyboardSentPrefix + effect : WpfStrings.LightKeyboardFailed;
            return applied2;
        }
        /// <summary>
        /// Records the requested state and its time in slot 1 of the pending channel arrays, and
        /// disables the switch until the apply finishes so clicks cannot overlap. On failure the
        /// switch is flipped back under _syncingLighting and a failure status is shown. On success
        /// the intent is saved and an on-screen notice is shown.
        /// </summary>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types")]
        private async void LogoLightSwitch_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingLighting) return;
            var requested = LogoLightSwitch.IsChecked.GetValueOrDefault();
            _pendingChannelPower[1] = requested;
            _pendingChannelTick[1] = Environment.TickCount64;
            LogoLightSwitch.IsEnabled = false;
            bool okSwitch;
            try
            {
                okSwitch = await ApplyLogoLightAsync();
            }
            finally
            {
                LogoLightSwitch.IsEnabled = true;
            }
            if (!okSwitch)
            {
                _syncingLighting = true;
                LogoLightSwitch.IsChecked = !requested;
                _syncingLighting = false;
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_86;
                return;
            }
            SaveChannelPowerIntent("HidLightbar_Logo/Ctrl", requested, "用户点击「灯光」开关");
            OsdService.Show(LightChannelGlyph("HidLightbar_Logo/Ctrl"),
                LightChannelTitle("HidLightbar_Logo/Ctrl"),
                requested ? WpfStrings.StateOn : WpfStrings.StateOff);
        }

        /// <summary>
        /// Prefers the Lighting service and falls back to WpfBackend when services are absent.
        /// Failures are logged by exception type name only and never rethrown.
        /// </summary>
        private void SaveChannelPowerIntent(string topic, bool on, string trigger)
        {
            try
            {
                var lighting = _services?.Lighting;
                if (lighting != null)
                    lighting.SaveChannelPower(topic, on, trigger);
                else
                    WpfBackend.SaveLightChannelPower(topic, on, trigger);
            }
            catch (Exception ex)
            {
                Logger.WriteLine($"[light-cfg] 记忆灯光开关失败（{topic}）：{ex.GetType().Name}");
            }
        }
        /// <summary>
        /// Light off: only remember the effect. Light on without a backend probe: remember it and
        /// report that. Otherwise send it and remember it only if the send succeeded.
        /// </summary>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types")]
        private async void LogoEffectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingLighting || LogoEffectCombo.SelectedItem is not ComboBoxItem item) return;
            var effect = item.Tag as string ?? "Single";
            if (!LogoLightSwitch.IsChecked.GetValueOrDefault())
                SaveChannelEffect("HidLightbar_Logo/Ctrl", effect);
            else if (_backendProbe == null)
            {
                SaveChannelEffect("HidLightbar_Logo/Ctrl", effect);
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_87;
            }
            else
            {
                var ok = await SetLogoEffectServiceAsync(effect);
                if (ok)
                    SaveChannelEffect("HidLightbar_Logo/Ctrl", effect);
                StatusText.Text = ok ? WpfStrings.LightLogoSentPrefix + effect : WpfStrings.LightLogoFailed;
            }
        }
        /// <summary>
        /// Sets logo channel power from the switch state. The effect is sent again only when
        /// restoreEffect is set and power-on succeeded, and the status text is updated in every
        /// case.
        /// </summary>
        async Task<bool> ApplyLogoLightAsync(bool restoreEffect = false)
        {
            if (_backendProbe == null || LogoEffectCombo.SelectedItem is not ComboBoxItem item) return false;
            var on = LogoLightSwitch.IsChecked.GetValueOrDefault();
            var effect = item.Tag as string ?? "Single";
            var ok = on
                ? await SetLightPowerServiceAsync("HidLightbar_Logo/Ctrl", true)
                : await SetLightPowerServiceAsync("HidLightbar_Logo/Ctrl", false);
            if (ok && on && restoreEffect)
                ok = await SetLogoEffectServiceAsync(effect);
            StatusText.Text = ok ? (on ? WpfStrings.LightLogoSentPrefix + effect : WpfStrings.LightLogoOff) : WpfStrings.LightLogoFailed;
            return ok;
        }
        /// <summary>
        /// Order of precedence: probed hardware plus a positive backend query means supported; an
        /// explicit false channel state means unsupported. Otherwise the probe's raw flag goes
        /// through the Display service, or is used as is when there are no services.
        /// </summary>
        internal bool SupportsLcdOverdrive
        {
            get
            {
                if (_backendProbe?.Hw != null && WpfBackend.QueryLcdOverdriveSupport())
                    return true;
                if (WpfBackend.LcdOverdriveChannelState == false)
                    return false;

                var raw = _backendProbe?.SupportsLcdOverdrive ?? false;
                return _services?.Display.ResolveLcdOverdriveSupport(raw) ?? raw;
            }
        }
        internal bool LcdOverdrive => WpfBackend.LcdOverdriveOn;
        /// <summary>
        /// Uses the Display service when present. Otherwise it uses the probe, and returns false
        /// when neither exists.
        /// </summary>
        internal async Task<bool> SetLcdOverdriveAsync(bool on)
        {
            if (_services != null)
                return (await _services.Display.SetLcdOverdriveAsync(on)).Ok;
            return _backendProbe != null && await _backendProbe.SetLcdOverdriveAsync(on);
        }
        internal bool IsDark => _dark;
        internal bool BackendConnected => _backendProbe?.Connected ?? false;
        internal bool IsBackgroundEnabled => BackgroundToggle.IsChecked.GetValueOrDefault();
        /// <summary>
        /// Stopping first restarts any running countdown. No reset is scheduled when the status
        /// already shows the reset text.
        /// </summary>
        private void ScheduleStatusReset()
        {
            if (!IsLoaded || StatusText == null) return;
            _statusResetTimer.Stop();
            if (string.Equals(StatusText.Text, _statusResetText, StringComparison.Ordinal)) return;
            _statusResetTimer.Start();
        }
        /// <summary>
        /// Same steps as ThemeButton_Click, but it applies a given value and leaves
        /// ui_theme_follow_system as it is.
        /// </summary>
        internal void ApplyThemeFromSettings(bool dark)
        {
            _dark = dark;
            AppTheme.Apply(_dark);
            ApplyDarkTitleBar(_dark);
            UpdateTitleIcon();
            ApplyDockOpacity();
            ApplyButtonOpacity();
            _trayIcon?.SetTheme(_dark);
            ThemeButton.Content = _dark ? WpfStrings.LightTheme : WpfStrings.DarkTheme;
            AppConfig.Set("ui_dark_theme", _dark ? 1 : 0);
            AppConfig.Flush();
            UpdateBackgroundVisibility();
            RefreshSegmentHighlights();
            StatusText.Text = $"{AppVersion.Display} / WPF P0 · {(_dark ? WpfStrings.DarkTheme : WpfStrings.LightTheme)}";
            _wideWindow?.ApplyThemeFromOwner(_dark);
        }
        /// <summary>
        /// The image is reloaded only when turning the background on. Visibility is then refreshed
        /// for this window and the wide window.
        /// </summary>
        internal void SetBackgroundFromSettings(bool on)
        {
            BackgroundToggle.IsChecked = on;
            AppConfig.Set("ui_bg_enabled", on ? 1 : 0);
            AppConfig.Flush();
            if (on) ReloadBackgroundImage();
            UpdateBackgroundVisibility();
            RefreshWideBackground();
        }
        private void ThemeButton_Click(object sender, RoutedEventArgs e)
        {
            // A manual toggle also clears ui_theme_follow_system, so the user's choice stops
            // following the system theme.
            _dark = !_dark;
            AppTheme.Apply(_dark);
            ApplyDarkTitleBar(_dark);
            UpdateTitleIcon();
            ApplyDockOpacity();
            ApplyButtonOpacity();
            _trayIcon?.SetTheme(_dark);
            ThemeButton.Content = _dark ? WpfStrings.LightTheme : WpfStrings.DarkTheme;
            AppConfig.Set("ui_dark_theme", _dark ? 1 : 0);
            AppConfig.Set("ui_theme_follow_system", 0);
            AppConfig.Flush();
            UpdateBackgroundVisibility();
            RefreshSegmentHighlights();
            StatusText.Text = $"{AppVersion.Display} / WPF P0 · {(_dark ? WpfStrings.DarkTheme : WpfStrings.LightTheme)}";
            _wideWindow?.ApplyThemeFromOwner(_dark);
        }
        private void WideButton_Click(object sender, RoutedEventArgs e)
        {
            ShowWideWindow();
        }
        /// <summary>
        /// The delay comes from config (default 120 s), an integer environment variable overrides
        /// it, and the result is clamped to 5..1800 s, e.g. "3" gives 5 s and "9999" gives 1800 s.
        /// The Tick handler is removed before it is added, so repeated calls never attach it twice.
        /// </summary>
        internal void ScheduleWideWindowRelease()
        {
            var seconds = AppConfig.Get("wide_window_cache_seconds", 120);
            if (int.TryParse(Environment.GetEnvironmentVariable("LWELVOLIN_WIDE_WINDOW_CACHE_SECONDS"), out var configured))
                seconds = configured;
            seconds = Math.Clamp(seconds, 5, 1800);
            _wideWindowCacheTimer.Stop();
            _wideWindowCacheTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1000L, seconds * 1000L));
            _wideWindowCacheTimer.Tick -= WideWindowCacheTimer_Tick;
            _wideWindowCacheTimer.Tick += WideWindowCacheTimer_Tick;
            _wideWindowCacheTimer.Start();
            Logger.WriteLine($"[wide-mem] 宽屏窗口已隐藏，将在 {seconds}s 后释放渲染");
        }
        /// <summary>
        /// Acts as a one-shot timer. If the wide window was shown again in the meantime it is kept.
        /// Otherwise the field is cleared before Close, so a later ShowWideWindow builds a fresh
        /// window, and Close errors are ignored.
        /// </summary>
        private void WideWindowCacheTimer_Tick(object? sender, EventArgs e)
        {
            _wideWindowCacheTimer.Stop();
            var wide = _wideWindow;
            if (wide == null || wide.IsVisible) return;
            Logger.WriteLine("[wide-mem] 宽屏窗口缓存到期，释放窗口渲染");
            _wideWindow = null;
            try { wide.Close(); } catch { }
        }
        internal void ScheduleMiniRenderRelease()
        {
            var seconds = AppConfig.Get("mini_window_render_cache_seconds", 120);
            if (int.TryParse(Environment.GetEnvironmentVariable("LWELVOLIN_MINI_RENDER_CACHE_SECONDS"), out var configured))
                seconds = configured;
            seconds = Math.Clamp(seconds, 5, 1800);
            _miniRenderCacheTimer.Stop();
            _miniRenderCacheTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1000L, seconds * 1000L));
            _miniRenderCacheTimer.Tick -= MiniRenderCacheTimer_Tick;
            _miniRenderCacheTimer.Tick += MiniRenderCacheTimer_Tick;
            _miniRenderCacheTimer.Start();
            Logger.WriteLine($"[wide-mem] 迷你窗已隐藏，将在 {seconds}s 后释放渲染");
        }
        /// <summary>
        /// Detaches this window's content into _miniCachedContent while it stays hidden, so its
        /// visual tree is no longer rendered. It does nothing if the window is visible again or the
        /// content is already detached.
        /// </summary>
        private void MiniRenderCacheTimer_Tick(object? sender, EventArgs e)
        {
            _miniRenderCacheTimer.Stop();
            if (IsVisible || Content == null) return;
            Logger.WriteLine("[wide-mem] 迷你窗缓存到期，释放视觉树渲染");
            _miniCachedContent = Content;
            Content = null;
        }
        /// <summary>
        /// Must run before the compact window is shown, or it would appear empty after a render
        /// release.
        /// </summary>
        private void RestoreMiniRendering()
        {
            _miniRenderCacheTimer.Stop();
            if (_miniCachedContent == null) return;
            Content = _miniCachedContent;
            _miniCachedContent = null;
        }
        /// <summary>
        /// Marshals itself onto the UI thread. _wideOpening blocks re-entry while opening, and a
        /// window that is already visible is only activated. The cache timer is stopped first so a
        /// cached window isn't closed while it is reused. A new MainWindow is created only when
        /// none is cached. This window is hidden (transparent and off the taskbar) and its render
        /// release is scheduled before the wide window is restored, shown and refreshed.
        /// </summary>
        internal void ShowWideWindow()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(ShowWideWindow);
                return;
            }
            if (_wideOpening) return;
            if (_wideWindow?.IsVisible == true)
            {
                _wideWindow.Activate();
                return;
            }
            _wideOpening = true;
            try
            {
                _wideWindowCacheTimer.Stop();
                if (_wideWindow == null)
                {
                    var wide = new MainWindow(this, _backendProbe);
                    // Clears the cached reference however the wide window closes, so a closed
                    // window is never shown again.
                    wide.Closed += (_, _) => { _wideWindow = null; };
                    _wideWindow = wide;
                }
                AppConfig.Set("last_window_mode", "wide");
                AppConfig.Flush();
                Opacity = 0;
                ShowInTaskbar = false;
                Hide();
                ScheduleMiniRenderRelease();
                if (_wideWindow.WindowState == WindowState.Minimized)
                    _wideWindow.WindowState = WindowState.Normal;
                _wideWindow.Show();
                _wideWindow.Activate();
                _wideWindow.RefreshFromOwner();
            }
            finally
            {
                _wideOpening = false;
            }
        }
        internal void RefreshWideBackground() => _wideWindow?.ReloadWideBackground();
        internal L_Welvolin.WpfP0.Services.AppServices? Services => _services;
        internal void PositionCompactBottomRight()
        {
            // Drop CenterOwner: we manage Left/Top directly, and leaving it on makes the
            // runtime recompute Left/Top against WorkArea on every Show, undoing the placement.
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Width is NaN for an auto-sized window, so the rendered size is used then. The window
            // sits 16 DIP inside the work area's bottom-right corner, e.g. right edge 1920 and
            // width 400 give Left 1504.
            var area = SystemParameters.WorkArea;
            var width = double.IsNaN(Width) ? ActualWidth : Width;
            var height = double.IsNaN(Height) ? ActualHeight : Height;
            Left = area.Right - width - 16;
            Top = area.Bottom - height - 16;
        }
        /// <summary>
        /// Undoes what ShowWideWindow did to this window: restores its content, makes it opaque and
        /// visible on the taskbar, and places it bottom-right.
        /// </summary>
        internal void ShowCompactWindow()
        {
            RestoreMiniRendering();
            Opacity = 1;
            ShowInTaskbar = true;
            PositionCompactBottomRight();
            Show();
            Activate();
        }
        /// <summary>
        /// Each value uses the first usable source: the sensor service, then HardwareControl
        /// fields, then WpfBackend cached values. Temperatures take the first positive reading, but
        /// the last source is used even when it is zero. Battery percent falls back to
        /// PowerStatusService when the backend value is negative. All reads that can throw are
        /// wrapped so the snapshot is always built.
        /// </summary>
        private OverlaySnapshot GetOverlaySnapshot()
        {
            try { L_Welvolin.WpfP0.Services.PowerStatusService.ReadOverlay(); }
            catch { }
            var sensors = _services?.Sensors.Read()
                ?? L_Welvolin.WpfP0.Services.SensorSnapshot.Empty;
            var hw = _backendProbe?.Hw;
            var percent = L_Welvolin.WpfP0.Services.WpfBackend.BatteryPercent;
            try
            {
                var power = L_Welvolin.WpfP0.Services.PowerStatusService.Read();
                if (percent < 0 && power.Percent >= 0) percent = power.Percent;
            }
            catch { }
            var charging = false;
            var connected = false;
            try
            {
                // charging holds whether AC power is online; connected holds whether the battery
                // reports the Charging flag.
                var status = SystemInformation.PowerStatus;
                charging = status.PowerLineStatus == PowerLineStatus.Online;
                connected = status.BatteryChargeStatus.HasFlag(BatteryChargeStatus.Charging);
            }
            catch { }
            var ramUsage = L_Welvolin.WpfP0.Services.WpfBackend.RamUsage;
            var ramUsedGb = L_Welvolin.WpfP0.Services.WpfBackend.RamUsedGb;
            // Queried locally when either cached RAM value is non-positive, e.g. 8192 MB becomes
            // 8.0 GB.
            if (ramUsage <= 0 || ramUsedGb <= 0)
            {
                if (HardwareControl.TryGetLocalRam(out var ramPercent, out var ramMb))
                {
                    ramUsage = ramPercent;
                    ramUsedGb = ramMb / 1024.0;
                }
            }
            // Uses HardwareControl's value when it is not null. Otherwise the backend figure is
            // used only with probed hardware, a known dGPU generation and a positive value, and -1
            // when none of these applies.
            var vram = HardwareControl.vramUsedMb
                ?? (hw != null && L_Welvolin.WpfP0.Services.WpfBackend.DgpuGeneration.GetValueOrDefault() != DgpuGenerationKind.Unknown
                    && L_Welvolin.WpfP0.Services.WpfBackend.VramUsedMb > 0
                    ? L_Welvolin.WpfP0.Services.WpfBackend.VramUsedMb
                    : -1);
            var snapshot = new OverlaySnapshot(
                sensors.CpuTempC > 0 ? sensors.CpuTempC : HardwareControl.cpuTemp > 0 ? HardwareControl.cpuTemp : L_Welvolin.WpfP0.Services.WpfBackend.CpuTemp,
                sensors.CpuUsagePercent,
                sensors.CpuFrequencyMhz,
                sensors.GpuTempC > 0 ? sensors.GpuTempC : HardwareControl.gpuTemp > 0 ? HardwareControl.gpuTemp : L_Welvolin.WpfP0.Services.WpfBackend.GpuTemp,
                sensors.GpuUsagePercent,
                sensors.GpuCoreFrequencyMhz,
                vram,
                HardwareControl.vramUsage ?? -1,
                sensors.CpuFanRpm > 0 ? sensors.CpuFanRpm : L_Welvolin.WpfP0.Services.WpfBackend.CpuFanRpm,
                sensors.GpuFanRpm > 0 ? sensors.GpuFanRpm : L_Welvolin.WpfP0.Services.WpfBackend.GpuFanRpm,
                sensors.CpuFanDutyPercent,
                sensors.GpuFanDutyPercent,
                ramUsage,
                ramUsedGb,
                percent,
                charging,
                connected,
                (float)(sensors.CpuPowerWatts ?? 0),
                (float)(sensors.GpuPowerWatts ?? 0),
                L_Welvolin.WpfP0.Services.PowerStatusService.Read().BatteryRateWatts);
            return snapshot;
        }
        /// <summary>
        /// Gives other classes access to the private export and returns its task without awaiting
        /// it.
        /// </summary>
        [SuppressMessage("Usage", "VSTHRD103:Call async methods when in an async method")]
        internal Task ExportDiagnosticPackForFeedbackAsync() => ExportDiagnosticPackAsync();
    }
}
