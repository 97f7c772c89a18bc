/*
 * Turns sensor readings into display strings, decides which display switches are shown, and sends
 * local dimming and LCD overdrive toggles through the backend probe. Each click handler picks a
 * target from the backend's requested and applied flags and disables the switch while the async
 * setter runs. It then re-syncs the switch under a guard flag, so a handler reached while the
 * switch is being set in code returns at once. A single lazily created overlay window holds the
 * overlay's visibility and lock state, and its events write the visible flag to config. The file
 * also builds the tray menu state, restores the quick fan boost at startup, and hooks power,
 * resume and lid events so lighting is replayed after wake or lid open.
 */
using L_Welvolin.WpfP0.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CalleVel;
using CalleVel.Battery;
using CalleVel.Hardware;
using L_Welvolin.WpfP0.Services;


namespace L_Welvolin.WpfP0
{
    public partial class OriginalStyleWindow : Window
    {
        /// <summary>
        /// Returns fourteen strings as seven values plus an inner seven-value tuple. Every slot is
        /// "--" when the snapshot reports no hardware or when formatting throws.
        /// </summary>
        internal (string CpuTemp, string GpuTemp, string CpuFan, string GpuFan,
                  string CpuLoad, string GpuLoad, string CpuFanDuty,
                  (string GpuFanDuty, string CpuFreq, string GpuFreq, string FanMax,
                   string CpuPower, string GpuPower, string GpuMemClock)) WideSensors()
        {
            // A negative reading means unavailable, so -1 gives "--" and 65 with "℃" gives "65 ℃".
            static string Num(int v, string unit) => v < 0 ? "--" : $"{v} {unit}";
            // A missing service container falls back to SensorSnapshot.Empty, which then goes
            // through the same availability check as a real snapshot.
            var snap = _services?.Sensors.Read() ?? SensorSnapshot.Empty;
            if (!snap.HardwareAvailable) return ("--", "--", "--", "--", "--", "--", "--", ("--", "--", "--", "--", "--", "--", "--"));
            try
            {
                // Only temperatures and fan RPM go through Num. Usage, duty and frequency values
                // are printed as they are, and FanMax has no unit. Power shows one decimal, so
                // 12.34 gives "12.3 W" and null gives "-- W". A memory clock that is null, zero or
                // negative gives "-- MHz".
                return (
                    Num(snap.CpuTempC, "℃"),
                    Num(snap.GpuTempC, "℃"),
                    Num(snap.CpuFanRpm, "RPM"),
                    Num(snap.GpuFanRpm, "RPM"),
                    $"{snap.CpuUsagePercent}%",
                    $"{snap.GpuUsagePercent}%",
                    $"{snap.CpuFanDutyPercent}%",
                    (
                        $"{snap.GpuFanDutyPercent}%",
                        $"{snap.CpuFrequencyMhz} MHz",
                        $"{snap.GpuCoreFrequencyMhz} MHz",
                        $"{snap.FanRpmMaxForPercent}",
                        (snap.CpuPowerWatts is { } cpuW ? $"{cpuW:0.0}" : "--") + " W",
                        (snap.GpuPowerWatts is { } gpuW ? $"{gpuW:0.0}" : "--") + " W",
                        (snap.GpuMemoryClockMhz is { } memMhz && memMhz > 0 ? $"{memMhz:0}" : "--") + " MHz"
                    )
                );
            }
            catch { return ("--", "--", "--", "--", "--", "--", "--", ("--", "--", "--", "--", "--", "--", "--")); }
        }

        /// <summary>
        /// The EC transport counts as available only with a hardware handle and when the charge
        /// limit does not go through the WMI mailbox. On top of that, at least one of the four
        /// support checks must pass. Any exception while checking gives false.
        /// </summary>
        private bool EcTransportHardwareAvailable()
        {
            try
            {
                var hw = _backendProbe?.Hw;
                return hw != null && !ChargeLimitUsesWmiMailbox
                    && (WpfBackend.MachineIsNucUmiFamily
                        || WpfBackend.RuntimeModelSupported
                        || BatteryLimitPanel.IsSupportedBoard(hw)
                        || WpfBackend.EcChargeProbeChannelAvailable);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports false when the service container has not been created.
        /// </summary>
        private bool ChargeLimitUsesWmiMailbox =>
            _services?.Battery.ChargeLimitUsesWmiMailbox ?? false;

        /// <summary>
        /// Nothing is cached here; every read runs the full hardware check again.
        /// </summary>
        internal bool WideEcTransportSupported => EcTransportHardwareAvailable();

        /// <summary>
        /// The live local-dimming query wins when a hardware handle exists. Otherwise a cached
        /// channel state of false hides the feature outright. A null cached state falls through to
        /// the raw capability flags, which the display service may override when present.
        /// </summary>
        internal bool SupportsMiniled
        {
            get
            {
                if (_backendProbe?.Hw != null
                    && WpfBackend.QueryLocalDimmingSupport())
                    return true;
                const string LocalDimkey = "LocalDimming";
                bool? miniFromCache = WpfBackend.LocalDimmingChannelState;
                if (miniFromCache == false)
                    return false;
                bool lcdPresentRaw = WpfBackend.SupportsLocalDimming
                    || WpfBackend.CapabilityFlag(LocalDimkey);
                return _services?.Display.ResolveMiniLedSupport(lcdPresentRaw) ?? lcdPresentRaw;
            }
        }

        /// <summary>
        /// The probe's colour-calibration answer is passed as the fallback value, and it is false
        /// when no probe exists.
        /// </summary>
        internal bool SupportsOemCalibration =>
            WpfBackend.SupportsFeature("ColorCalibration", _backendProbe?.SupportsColorCalibration ?? false);

        internal bool SupportsAutoRefresh
        {
            get
            {
                return DisplayPlatformFacts.IsAutoRefreshVisible();
            }
        }

        /// <summary>
        /// The screen gate cache is invalidated on whatever thread raised the event. The handler
        /// then re-posts itself to the UI thread, where the invalidation runs again before any
        /// controls are touched. Nothing is updated until the window has loaded.
        /// </summary>
        private void OnDisplaySettingsChanged(object? sender, EventArgs e)
        {
            ScreenGateProbe.Invalidate();
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnDisplaySettingsChanged(sender, e)));
                return;
            }
            if (!IsLoaded) return;
            AutoRefreshSwitch.Visibility = SupportsAutoRefresh ? Visibility.Visible : Visibility.Collapsed;
            SyncRefreshRateState();
        }

        internal bool MiniledOn => WpfBackend.LocalDimmingOn;

        /// <summary>
        /// Returns false without a hardware handle. Exceptions from the probe are not caught here,
        /// so callers see them.
        /// </summary>
        internal async Task<bool> SetMiniledAsync(bool on)
        {
            var probe = _backendProbe;
            if (probe?.Hw == null) return false;
            return await probe.SwitchLocalDimmingAsync(on);
        }

        /// <summary>
        /// The target is "on" unless dimming is both requested and applied. If it is requested but
        /// not applied, the target is still on, so a click re-sends "on" instead of turning it off.
        /// </summary>
        private async void Miniled_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingMiniled) return;
            bool target = !(WpfBackend.LocalDimmingOn && WpfBackend.LocalDimmingAppliedOn);
            if (!SupportsMiniled)
            {
                StatusText.Text = WpfStrings.L("未检测到分区控光通道，本次未下发", "Local dimming channel not detected; nothing sent");
                RefreshMiniledSwitch();
                return;
            }
            // The switch stays disabled across the await so repeated clicks cannot queue
            // overlapping requests. The refresh in finally then sets its final enabled state from
            // support.
            MiniledSwitch.IsEnabled = false;
            try
            {
                bool ok = await SetMiniledAsync(target);
                StatusText.Text = ok
                    ? WpfStrings.L(target ? "分区控光已开启" : "分区控光已关闭", target ? "Local dimming on" : "Local dimming off")
                    : WpfStrings.L("分区控光切换失败", "Local dimming switch failed");
            }
            finally
            {
                MiniledSwitch.IsEnabled = true;
                RefreshMiniledSwitch();
            }
        }

        /// <summary>
        /// Restores the remembered quick fan boost once at startup. A missing key does nothing, and
        /// a stored 1 means on while any other value means off. It waits 1.5 s before reading the
        /// probe, skips the send when the state already matches, and logs and swallows any
        /// exception.
        /// </summary>
        private async Task RestoreFanBoostQuickOnStartupAsync()
        {
            try
            {
                if (!AppConfig.Exists("fanboost_quick")) return;
                bool want = AppConfig.Get("fanboost_quick", -1) == 1;
                await Task.Delay(1500);
                var probe = _backendProbe;
                if (probe == null || !probe.SupportsQuick("fanboost")) return;
                if (probe.QuickState("fanboost") == want) return;
                bool ok = await probe.SwitchQuickAsync("fanboost", want);
                Logger.WriteError("[fan] 强冷开机按记忆恢复为" + (want ? "开" : "关") + " ⇒ " + ok.ToString());
            }
            catch (Exception ex) { Logger.WriteLine("[fan] 强冷开机恢复失败（已吞掉）：" + ex.Message); }
        }

        /// <summary>
        /// Re-reads support and state into the row, label and switch. The guard flag is set while
        /// IsChecked changes so the click handler ignores that change. The method ends by
        /// refreshing the overdrive switch as well.
        /// </summary>
        private void RefreshMiniledSwitch()
        {
            if (MiniledRow == null || MiniledSwitch == null) return;
            bool supported = SupportsMiniled;
            _ = SupportsLcdOverdrive;
            MiniledRow.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
            if (MiniledLabel != null)
                MiniledLabel.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
            MiniledSwitch.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
            _syncingMiniled = true;
            try
            {
                MiniledSwitch.IsChecked = MiniledOn;
                MiniledSwitch.IsEnabled = supported;
            }
            finally { _syncingMiniled = false; }

            if (MiniledHint != null)
            {
                // The hint only shows after the startup replay has finished, dimming is requested
                // on, and the hardware has not reported it applied.
                bool pendingApply = MiniledOn && !WpfBackend.LocalDimmingAppliedOn && WpfBackend.DisplayToggleReplayDone;
                MiniledHint.Text = pendingApply
                    ? WpfStrings.L("开机没生效，点一下重新下发", "Not applied at startup; toggle once")
                    : string.Empty;
                MiniledHint.Visibility = pendingApply ? Visibility.Visible : Visibility.Collapsed;
            }

            RefreshOverdriveSwitch();
        }

        internal Task<bool> SetOverdriveAsync(bool on) => SetLcdOverdriveAsync(on);

        /// <summary>
        /// Works like the local dimming click: the target is "on" unless overdrive is both
        /// requested and applied, and the send is skipped with a status message when the channel is
        /// missing.
        /// </summary>
        private async void Overdrive_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingOverdrive) return;
            bool target = !(WpfBackend.LcdOverdriveOn && WpfBackend.LcdOverdriveAppliedOn);
            if (!SupportsLcdOverdrive)
            {
                StatusText.Text = WpfStrings.L("未检测到 Overdrive 通道，本次未下发", "LCD Overdrive channel not detected; nothing sent");
                RefreshOverdriveSwitch();
                return;
            }
            OverdriveSwitch.IsEnabled = false;
            try
            {
                bool ok = await SetOverdriveAsync(target);
                StatusText.Text = ok
                    ? WpfStrings.L(target ? "Overdrive 已开启" : "Overdrive 已关闭", target ? "LCD Overdrive on" : "LCD Overdrive off")
                    : WpfStrings.L("Overdrive 切换失败", "LCD Overdrive switch failed");
            }
            finally
            {
                OverdriveSwitch.IsEnabled = true;
                RefreshOverdriveSwitch();
            }
        }

        /// <summary>
        /// Hides the label and switch when overdrive is unsupported. It sets IsChecked under the
        /// guard flag and shows the re-send hint under the same rule as local dimming.
        /// </summary>
        private void RefreshOverdriveSwitch()
        {
            if (OverdriveSwitch == null) return;
            bool supported = SupportsLcdOverdrive;
            if (OverdriveLabel != null)
                OverdriveLabel.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
            OverdriveSwitch.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
            _syncingOverdrive = true;
            try
            {
                OverdriveSwitch.IsChecked = LcdOverdrive;
                OverdriveSwitch.IsEnabled = supported;
            }
            finally { _syncingOverdrive = false; }

            if (OverdriveHint != null)
            {
                bool pendingApply = LcdOverdrive && !WpfBackend.LcdOverdriveAppliedOn && WpfBackend.DisplayToggleReplayDone;
                OverdriveHint.Text = pendingApply
                    ? WpfStrings.L("开机没生效，点一下重新下发", "Not applied at startup; toggle once")
                    : string.Empty;
                OverdriveHint.Visibility = pendingApply ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// FHD and HDR are reported unsupported and off, and their toggles below only write a log
        /// line.
        /// </summary>
        internal bool SupportsFhd => false;

        internal bool FhdOn => false;

        internal bool SupportsHdrControl => false;

        internal bool HdrControlOn => false;

        /// <summary>
        /// Unlike Miniled_Click, this toggle uses only the requested flag for its target and checks
        /// SupportsLocalDimming instead of SupportsMiniled. It reports exceptions in the status
        /// text and refreshes the whole window from the backend.
        /// </summary>
        internal async void ToggleMiniled()
        {
            try
            {
                if (_backendProbe?.Hw == null || !WpfBackend.SupportsLocalDimming) return;
                bool target = !WpfBackend.LocalDimmingOn;
                bool ok = await SetMiniledAsync(target);
                StatusText.Text = ok
                    ? (target ? WpfStrings.OriginalStyleWindow_xaml_Text_2 : WpfStrings.OriginalStyleWindow_xaml_Text_2)
                    : WpfStrings.OriginalStyleWindow_xaml_Text_3;
                RefreshFromBackend();
            }
            catch (Exception ex)
            {
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_3 + ex.Message;
            }
        }

        internal void ToggleHdrControl()
        {
            Logger.WriteLine("[display] HDR 控制未实现，忽略");
        }

        internal void ToggleFhd()
        {
            Logger.WriteLine("[display] FHD 切换未实现，忽略");
        }

        /// <summary>
        /// A saved mode of "wide", in any letter case, opens the wide window. Any other value, or
        /// no value, opens the compact one.
        /// </summary>
        private void ShowFromTray()
        {
            if (string.Equals(AppConfig.GetString("last_window_mode", null), "wide", StringComparison.OrdinalIgnoreCase))
                ShowWideWindow();
            else
                ShowCompactWindow();
        }

        /// <summary>
        /// Requests that arrive before _resumeShowSuppressUntil, measured against
        /// Environment.TickCount64, are dropped. Otherwise it uses the same wide-or-compact choice
        /// as ShowFromTray.
        /// </summary>
        internal void ShowMainFromExternal()
        {
            // 唤醒 / 会话恢复抑制窗口内的唤起信号属于系统链，不应把主界面弹出来。
            if (Environment.TickCount64 < _resumeShowSuppressUntil)
            {
                Logger.WriteLine("[power] 唤醒/会话恢复抑制窗口内收到唤起请求 ⇒ 不显示主界面");
                return;
            }
            if (string.Equals(AppConfig.GetString("last_window_mode", null), "wide", StringComparison.OrdinalIgnoreCase))
                ShowWideWindow();
            else
                ShowCompactWindow();
        }

        /// <summary>
        /// Asks the service for the topic's current light status before opening the modal editor.
        /// Each apply in the editor is routed to WideApplyLightAsync with a final argument of
        /// false. Any exception, including one from the dialog, ends up in the status text.
        /// </summary>
        private void OpenLightEditor(string topic, string title, (string Label, string Effect)[] effects)
        {
            try
            {
                WpfBackend.Service?.RequestLightStatus(topic);
                var dialog = new LightEditorWindow(topic, title, effects, false,
                    (applyTopic, applyEffect, applyLight, applySpeed, applyColor, applyOn) =>
                        WideApplyLightAsync(applyTopic, applyEffect, applyLight, applySpeed, applyColor, applyOn, false));
                dialog.Owner = this;
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_7 + ex.Message;
            }
        }

        private static void ReleaseAllMouseCapture()
        {
            try { Mouse.Capture(null); } catch { }
        }

        /// <summary>
        /// Gives the dock button the control brush while the overlay is visible and a transparent
        /// background otherwise. A missing resource is swallowed.
        /// </summary>
        private void UpdateOverlayDockHighlight()
        {
            try
            {
                if (DockOverlayButton is null) return;
                DockOverlayButton.Background = _overlayWindow?.IsVisible == true
                    ? (Brush)FindResource("ControlBrush")
                    : Brushes.Transparent;
            }
            catch { }
        }

        /// <summary>
        /// Creates the overlay at most once while it is alive. Closed clears the field, so the next
        /// call builds a new window. During app shutdown the handlers skip writing visibility, so
        /// the saved state survives closing.
        /// </summary>
        private void EnsureOverlayWindow()
        {
            if (_overlayWindow is not null) return;

            _overlayWindow = new OverlayWindow(GetOverlaySnapshot);
            _overlayWindow.Closed += (_, _) =>
            {
                _overlayWindow = null;
                if (!_appClosing) SaveOverlayVisible(false);
                UpdateBackendTimerInterval();
            };
            _overlayWindow.IsVisibleChanged += (_, _) =>
            {
                UpdateBackendTimerInterval();
                UpdateOverlayDockHighlight();
                if (!_appClosing) SaveOverlayVisible(_overlayWindow?.IsVisible == true);
            };
        }

        /// <summary>
        /// The flag is set before the attempt, so a failed creation is not retried by later preload
        /// calls.
        /// </summary>
        private void PreloadOverlayWindow()
        {
            if (_overlayPreloaded) return;
            _overlayPreloaded = true;
            try
            {
                EnsureOverlayWindow();
            }
            catch { }
        }

        /// <summary>
        /// The visual mode comes from the probe when connected, otherwise from the active mode id.
        /// Each custom mode becomes a tray item, and the active one also renames the submenu title,
        /// for example "Custom: Quiet". An exception while listing keeps whatever items were
        /// already added.
        /// </summary>
        private TrayMenuState BuildTrayMenuState()
        {
            var probe = _backendProbe;
            int visualMode = probe != null ? ResolveDisplayMode(probe) : VisualModeForId(CalleVel.Mode.ModeSettings.ActiveModeId);
            var perf = CalleVel.Mode.PerfModeService.Instance;
            var customItems = new System.Collections.Generic.List<TrayCustomItem>();
            string customTitle = WpfStrings.TrayCustom;
            try
            {
                if (perf != null)
                {
                    foreach (var c in perf.Modes.Where(m => m.IsCustom))
                    {
                        bool active = string.Equals(perf.DisplayedModeId, c.Id, StringComparison.Ordinal);
                        string name = string.IsNullOrWhiteSpace(c.UserName) ? CalleVel.Mode.PerfModeText.Name(c) : c.UserName;
                        customItems.Add(new TrayCustomItem(c.Id, name, active));
                        if (active) customTitle = WpfStrings.TrayCustom + ": " + name;
                    }
                }
            }
            catch { }

            // Capability flags that are still unknown (null) fall back to the probe's capability
            // list. The lock state falls back to the saved config when no overlay exists.
            return new TrayMenuState(
                visualMode,
                customTitle,
                customItems,
                probe?.SupportsQuick("fanboost") == true,
                probe?.QuickState("fanboost") == true,
                GpuSection.Visibility == Visibility.Visible,
                probe?.CurrentGpuMode ?? -1,
                KeyboardLightRow.Visibility == Visibility.Visible,
                _overlayWindow?.IsVisible == true,
                WideSilentTurboVisible,
                WpfBackend.SilentTurboActive,
                WideTurboVisible,
                WpfBackend.SupportsDgpuDirectIfKnown ?? WpfBackend.CapabilityFlag(probe?.Capabilities, "DgpuDirect"),
                WpfBackend.CanOfferIgpuOnlyIfKnown ?? WpfBackend.CapabilityFlag(probe?.Capabilities, "IgpuOnly"),
                _overlayWindow?.IsLocked ?? OverlayWindow.ReadSavedLocked());
        }

        /// <summary>
        /// Switches to mode 1 through the usual mode path, then refreshes the window. It does
        /// nothing when no backend service exists.
        /// </summary>
        private async Task TraySilentTurboAsync()
        {
            if (_backendProbe?.Service is null) return;
            await SwitchModeAsync(1, true);
            RefreshFromBackend();
        }

        /// <summary>
        /// Any failure in the activation result, or any exception, shows a toast. The window is
        /// refreshed from the backend in every case, including failure.
        /// </summary>
        private async Task ActivateTrayCustomAsync(string id)
        {
            try
            {
                var svc = CalleVel.Mode.PerfModeService.Instance;
                if (svc == null) return;
                var res = await svc.ActivateAsync(id, "tray", true);
                if (res != null && res.AnyFailed)
                    ToastService.Show(WpfStrings.PerfCustomSwitchFailed, true);
                else
                    StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_8;
            }
            catch (Exception ex)
            {
                ToastService.Show(WpfStrings.PerfCustomSwitchFailedPrefix + ex.Message, true);
            }
            RefreshFromBackend();
        }

        internal void ToggleOverlayFromSettings() => ToggleTrayOverlay();

        internal void ApplyOverlayAppearance(double opacity, int mode, int intervalMs, bool resetPosition)
        {
            EnsureOverlayWindow();
            _overlayWindow?.ApplyAppearance(opacity, mode, intervalMs, resetPosition);
        }

        /// <summary>
        /// Visibility is saved explicitly here even though IsVisibleChanged also saves it, and the
        /// dock highlight is updated on both branches.
        /// </summary>
        private void ToggleTrayOverlay()
        {
            EnsureOverlayWindow();
            if (_overlayWindow is null) return;

            if (_overlayWindow.IsVisible)
            {
                _overlayWindow.Hide();
                SaveOverlayVisible(false);
                UpdateOverlayDockHighlight();
            }
            else
            {
                _overlayWindow.Show();
                SaveOverlayVisible(true);
                UpdateOverlayDockHighlight();
            }
        }

        internal bool WideOverlayLocked =>
            _overlayWindow?.IsLocked ?? OverlayWindow.ReadSavedLocked();

        /// <summary>
        /// When the overlay cannot be created, the lock is written straight to config so it applies
        /// the next time an overlay opens. The tray menu is rebuilt either way.
        /// </summary>
        internal void SetOverlayLockedFromSettings(bool locked)
        {
            try { EnsureOverlayWindow(); }
            catch (Exception ex) { Logger.WriteLine("[overlay] 创建悬浮窗失败（设置锁定状态仅保存配置）：" + ex.Message); }
            if (_overlayWindow is not null)
            {
                _overlayWindow.SetLocked(locked);
            }
            else
            {
                AppConfig.Set("overlay_locked", locked ? 1 : 0);
                AppConfig.Flush();
            }
            _trayIcon?.RefreshMenu();
        }

        private void ToggleTrayOverlayLock()
        {
            // The next state is read before the window is ensured, from the live window or else
            // the saved value, so a freshly created window cannot change what gets inverted.
            bool nextLocked = !(_overlayWindow?.IsLocked ?? OverlayWindow.ReadSavedLocked());
            try { EnsureOverlayWindow(); }
            catch (Exception ex) { Logger.WriteLine("[overlay] 创建悬浮窗失败（锁定状态仅保存配置）：" + ex.Message); }
            if (_overlayWindow is not null)
            {
                _overlayWindow.SetLocked(nextLocked);
            }
            else
            {
                try { AppConfig.Set("overlay_locked", nextLocked ? 1 : 0); AppConfig.Flush(); }
                catch (Exception ex) { Logger.WriteLine("[overlay] overlay_locked 写入失败：" + ex.Message); }
            }
            _trayIcon?.RefreshMenu();
        }

        private static void SaveOverlayVisible(bool visible)
        {
            try
            {
                AppConfig.Set("overlay_wpf_visible", visible ? 1 : 0);
                AppConfig.Flush();
            }
            catch { }
        }

        /// <summary>
        /// When the new key is absent and the older overlay flag is set, the visible flag is
        /// migrated to 1 first. A value of 0, or no value at all, leaves the overlay hidden.
        /// </summary>
        private void RestoreOverlayVisible()
        {
            try
            {
                // 旧版配置迁移：只有明确打开 WPF 版悬浮窗时继续恢复。
                if (!AppConfig.Exists("overlay_wpf_visible") && AppConfig.Is("overlay"))
                    SaveOverlayVisible(true);
                if (AppConfig.Get("overlay_wpf_visible", 0) == 0) return;
                EnsureOverlayWindow();
                _overlayWindow?.Show();
                UpdateOverlayDockHighlight();
            }
            catch { }
        }

        /// <summary>
        /// Marks shutdown first so overlay close events stop writing visibility, and flushes any
        /// pending battery limit before the base close runs.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            _appClosing = true;
            FlushPendingBatteryLimit();
            base.OnClosing(e);
        }

        /// <summary>
        /// wParam is only read for WM_POWERBROADCAST and is 0 for other messages.
        /// ShouldHandleResume receives the last accepted tick and a 5000 ms window; when it
        /// accepts, the tick is stored for the next comparison. The hook never sets handled and
        /// returns zero, so other handlers still see the message.
        /// </summary>
        private IntPtr PowerBroadcastHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_POWERBROADCAST = 0x0218;
            long w = msg == WM_POWERBROADCAST ? wParam.ToInt64() : 0;
            if (!WpfBackend.IsResumeMessage(msg, w)) return IntPtr.Zero;
            long now = Environment.TickCount64;
            if (!WpfBackend.ShouldHandleResume(now, _lastWakeRestoreTick, 5000)) return IntPtr.Zero;
            _lastWakeRestoreTick = now;
            // After a 1.5 s delay the welcome flag is reset so a wake may send it again. Lighting,
            // then the keyboard light, then the welcome are restored in that order, each awaited
            // before the next.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await Task.Delay(1500);
                _welcomeSentForWake = false;
                await RestoreLightingOnStartupAsync();
                await RestoreKeyboardLightAfterWakeAsync();
                await MaybeAutoWelcomeAsync(wake: true);
            }));
            return IntPtr.Zero;
        }

        // ==================== 合盖/开盖 ====================

        private void InitializeLidSwitchMonitor()
        {
            try
            {
                // Registration and self-check results are logged separately. When registration
                // fails the service's last error is appended and no lid events arrive. Any
                // exception is swallowed so startup continues.
                _lidSwitch = new LidSwitchService();
                _lidSwitch.LidStateChanged += OnLidStateChanged;
                bool registered = _lidSwitch.Start();
                bool selfOk = LidSwitchService.RunSelfCheck(out string detail);
                Logger.WriteLine("[lid] 服务：" + (registered ? "已注册 LIDSWITCH_STATE_CHANGE" : "未注册（安全 no-op，不伪造）")
                                 + " · 自检=" + selfOk + "（" + detail + WpfStrings.ClosingParen + (registered ? "" : " · 原因=" + _lidSwitch.LastError));
            }
            catch (Exception ex)
            {
                // 绝不影响主流程启动
                Logger.WriteLine("[lid] 启动失败（已吞掉，不影响启动）：" + ex.Message);
            }
        }

        private void OnLidStateChanged(object? sender, LidStateChangedEventArgs e)
        {
            // Lid events are moved onto the UI thread because the handling reads switch controls.
            // Exceptions are logged there instead of escaping the dispatcher.
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await ApplyLidStateAsync(e.Closed);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("[lid] 处理异常（已吞掉）：" + ex.Message);
                }
            });
        }

        private async Task ApplyLidStateAsync(bool closed)
        {
            // Automatic battery handling is switched off on every lid change, before the open or
            // closed branch runs.
            try { BatteryControl.AutoBattery(false); }
            catch (Exception ex) { Logger.WriteLine("[lid] AutoBattery 失败（已吞掉）：" + ex.Message); }

            if (closed)
            {
                Logger.WriteLine("[lid] 合盖 ⇒ 关闭键盘背光（旧 Aura.ApplyBrightness(0,\"Lid\") 的 WPF 等价）");
                await SetKeyboardBacklightForLidAsync(false);
                return;
            }

            Logger.WriteLine("[lid] 开盖 ⇒ 恢复键盘背光（旧 InputDispatcher.GetBacklight() 的 WPF 等价：按当前开关重放）");
            Logger.WriteLine("[lid] 开盖：旧 InputDispatcher.InitFNLock 无 Core 等价 API ⇒ 跳过（不伪造）");
            await SetKeyboardBacklightForLidAsync(true);
        }

        /// <summary>
        /// Opening replays the keyboard light only if its switch is checked. Closing takes the HID
        /// path, stopping the effect and syncing power off, when the keyboard is HID, and otherwise
        /// goes through the service power call. Without a backend, both directions are skipped.
        /// </summary>
        private async Task SetKeyboardBacklightForLidAsync(bool on)
        {
            if (_backendProbe == null)
            {
                Logger.WriteLine("[lid] 后端未连接 ⇒ 键盘背光" + (on ? "恢复" : "关闭") + "跳过");
                return;
            }
            try
            {
                if (on)
                {
                    if (KeyboardLightSwitch.IsChecked != true)
                    {
                        Logger.WriteLine("[lid] 键盘灯开关是关的 ⇒ 开盖不擅自点亮");
                        return;
                    }
                    await ApplyKeyboardLightAsync(false, false);
                }
                else if (IsHidKeyboard())
                {
                    var kb = WpfBackend.EnsurePerKeyRgb();
                    if (kb == null) { Logger.WriteLine("[lid] HID 键盘实例不可用 ⇒ 合盖关灯安全跳过（不伪造）"); return; }
                    kb.StopCurrentEffect();
                    kb.KbPowerSyncFromHardware(false);
                }
                else
                {
                    await SetKeyboardPowerServiceAsync(false);
                }
            }
            catch (Exception ex) { Logger.WriteLine("[lid] 键盘背光" + (on ? "恢复" : "关闭") + "异常（已吞掉）：" + ex.Message); }
        }

        private void HookPowerSessionEvents()
        {
            // Subscribes only once, and records the current mains state as the baseline for later
            // power-mode changes.
            if (_powerSessionEventsHooked) return;
            _powerSessionEventsHooked = true;
            _lastPowerLineOnline = System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online;
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            if (System.Windows.Application.Current != null)
                System.Windows.Application.Current.SessionEnding += OnAppSessionEnding;
            Logger.WriteLine("[power] 已挂载 PowerModeChanged/SessionSwitch/UserPreferenceChanged/SessionEnding");
        }
    }
}
