/*
 * Keeps the window in step with the hardware backend on each refresh, and decides whether local
 * sensor sampling should run. RefreshFromBackend reads the shared _backendProbe and WpfBackend
 * state. From these it updates performance-mode buttons, GPU mode buttons, battery text,
 * charge-limit buttons, the keyboard effect list, sensor lines and the quick switch panel, and it
 * skips the whole pass while a window interaction is active. Sensor text comes from the services
 * snapshot, falling back to HardwareControl and WpfBackend readings, and is cached per CPU and
 * GPU. WideSetTraySensorEnabled saves the tray option and then re-checks for visible consumers,
 * which drives ApplySensorDemandState to stop or restart sampling.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using L_Welvolin.WpfP0.Shell;
using CalleVel;
using CalleVel.Gpu;
using CalleVel.Hardware;
using Microsoft.Win32;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfFontWeights = System.Windows.FontWeights;
using WpfVisibility = System.Windows.Visibility;
using WpfWindowState = System.Windows.WindowState;

namespace L_Welvolin.WpfP0;

public partial class OriginalStyleWindow
{
    /// <summary>
    /// Any exception thrown by the tray icon is swallowed, so callers never fail because of the
    /// tray menu.
    /// </summary>
    internal void WideRefreshTrayMenu()
    {
        try { _trayIcon?.RefreshMenu(); } catch { }
    }

    /// <summary>同步 GCU 悬浮窗语言。language 为 null 时读 AppConfig。</summary>
    internal void SyncGcuLanguage(string? language)
    {
        try
        {
            var hw = _backendProbe?.Hw;
            // Sync runs only when a hw handle exists, the backend reports a GCU link and the
            // machine is not the Obtaza kind; otherwise the method returns without doing anything.
            if (hw == null || !WpfBackend.MachineGcuConnected || WpfBackend.MachineIsObtaza) return;
            string app = language ?? AppConfig.GetString("language") ?? "zh-CN";
            // Any language starting with "zh" (for example "zh-CN" or "zh-TW") maps to "zh-cn";
            // every other value, such as "fr", maps to "en-us".
            string gcuLang = app.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-cn" : "en-us";
            // The registry write runs synchronously on the caller's thread, before the publish
            // task is started.
            SyncOemRegistryLanguage(gcuLang);
            // Publishing runs on a pool thread and is not awaited, so the method returns before
            // the message is sent; failures are only logged inside the task.
            _ = Task.Run(async () =>
            {
                try
                {
                    await hw.Publish("Languages/Control", new Dictionary<string, object> { ["Action"] = "SET", ["Lang"] = gcuLang }).ConfigureAwait(false);
                    Logger.WriteLine("[gcu-lang] 已同步 GCU 悬浮窗语言：" + gcuLang);
                }
                catch (Exception ex) { Logger.WriteLine("[gcu-lang] 同步失败：" + ex.GetType().Name + " " + ex.Message); }
            });
        }
        catch (Exception ex) { Logger.WriteLine("[gcu-lang] 同步异常：" + ex.GetType().Name + " " + ex.Message); }
    }

    private static void SyncOemRegistryLanguage(string gcuLang)
    {
        try
        {
            // CreateSubKey opens or creates each key under HKLM with write access, and both keys
            // get the same value; any failure, such as missing rights, lands in the catch and is
            // only logged.
            using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OEM\GamingCenter2", true);
            key?.SetValue("Language", gcuLang);
            using var detect = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OEM\GamingCenter2\TpDetect", true);
            detect?.SetValue("Language", gcuLang);
        }
        catch (Exception ex) { Logger.WriteLine("[gcu-lang] OEM 注册表语言写入失败：" + ex.Message); }
    }

    /// <summary>
    /// Stored as an int with default 0; only an exact 1 counts as enabled.
    /// </summary>
    internal bool WideTraySensorEnabled => AppConfig.Get("tray_sensor_tooltip", 0) == 1;

    internal void WideSetTraySensorEnabled(bool enabled)
    {
        AppConfig.Set("tray_sensor_tooltip", enabled ? 1 : 0);
        // Flushing right away makes the new setting persist without waiting for any later save.
        AppConfig.Flush();
        // The tooltip is reset at once because UpdateTraySensorTooltip only runs during a backend
        // refresh.
        if (!enabled) { _trayIcon?.SetTooltip("L-Welvolin"); }
        // Turning the option on can itself create a consumer, because HasVisibleSensorConsumer
        // falls back to this flag; the refresh then fills the tooltip immediately.
        var consumer = HasVisibleSensorConsumer();
        ApplySensorDemandState(consumer);
        if (consumer) RefreshFromBackend();
    }

    /// <summary>界面消费者：主窗口/紧凑窗/悬浮窗 任一可见，或开启了托盘传感器角标（角标也需传感器）。</summary>
    private bool HasVisibleSensorConsumer()
    {
        // A minimized main window does not count as a consumer.
        if (IsVisible && WindowState != WpfWindowState.Minimized) { return true; }
        if (_wideWindow?.IsVisible == true && _wideWindow.WindowState != WpfWindowState.Minimized) { return true; }
        if (_overlayWindow?.IsVisible == true) { return true; }
        try
        {
            // Any other visible, non-minimized application window also counts; the three windows
            // checked above are skipped. Enumeration errors are ignored, and the result falls
            // through to the tray flag.
            foreach (Window w in Application.Current.Windows)
            {
                if (ReferenceEquals(w, this) || ReferenceEquals(w, _wideWindow) || ReferenceEquals(w, _overlayWindow)) { continue; }
                if (w.IsVisible && w.WindowState != WpfWindowState.Minimized) { return true; }
            }
        }
        catch { }
        return WideTraySensorEnabled;
    }

    /// <summary>无消费者时停止本地传感器采样，重新出现消费者时再启用。</summary>
    private void ApplySensorDemandState(bool consumer)
    {
        // If another call is already switching, this call returns at once and its value is
        // dropped; the next call re-evaluates from scratch.
        if (Interlocked.Exchange(ref _sensorDemandBusy, 1) != 0) { return; }
        try
        {
            if (!consumer)
            {
                // _sensorDemandSuspended makes both transitions one-shot: repeated no-consumer
                // calls disable sampling once, and repeated consumer calls re-enable it once.
                if (!_sensorDemandSuspended)
                {
                    _sensorDemandSuspended = true;
                    CalleVel.HardwareControl.DisableLocalMonitoring();
                    Logger.WriteLine("[sensor-demand] 无可见 UI/托盘传感器/悬浮窗 ⇒ 停止本地传感器采样");
                }
            }
            else if (_sensorDemandSuspended)
            {
                _sensorDemandSuspended = false;
                Logger.WriteLine("[sensor-demand] 有可见消费者 ⇒ 重新启用本地传感器采样");
                // Re-enabling runs on a pool thread and is not awaited, so the flag is cleared and
                // the busy guard released before monitoring is actually back.
                _ = Task.Run(() =>
                {
                    try
                    {
                        CalleVel.HardwareControl.EnableLocalMonitoring();
                    }
                    catch (Exception ex) { Logger.WriteLine("[sensor-demand] 重新启用失败：" + ex.Message); }
                });
            }
        }
        catch (Exception ex) { Logger.WriteLine("[sensor-demand] 状态切换失败：" + ex.Message); }
        finally { Interlocked.Exchange(ref _sensorDemandBusy, 0); }
    }

    private void UpdateBackendTimerInterval()
    {
        // The interval is 1 s while the overlay is visible and 2 s otherwise.
        var want = _overlayWindow?.IsVisible == true ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(2);
        // The timer is assigned only when the interval differs, so a steady state leaves it
        // untouched.
        if (_backendTimer.Interval != want) _backendTimer.Interval = want;
    }

    private void UpdateTraySensorTooltip(BackendProbe probe)
    {
        // Any missing piece (option off, no tray icon, no hw) resets the plain tooltip.
        if (!WideTraySensorEnabled || _trayIcon == null || probe.Hw == null)
        {
            _trayIcon?.SetTooltip("L-Welvolin");
            return;
        }
        try
        {
            var hw = probe.Hw;
            var pwr = PowerStatusService.Read();
            var sensors = _services?.Sensors.Read() ?? SensorSnapshot.Empty;
            int bat = pwr.Percent;
            // When the rpm reading is 0 or negative, the duty percent is shown instead; for
            // example, CpuFanRpm 0 with CpuFanDuty 45 gives " 45%".
            string cpuFan = WpfBackend.CpuFanRpm > 0 ? " " + WpfBackend.CpuFanRpm + "rpm" : " " + hw.CpuFanDuty + "%";
            string gpuFan = WpfBackend.GpuFanRpm > 0 ? " " + WpfBackend.GpuFanRpm + "rpm" : " " + hw.GpuFanDuty + "%";
            string cpuPw = sensors.CpuPowerWatts.HasValue ? " " + sensors.CpuPowerWatts.Value.ToString("0") + "W" : "";
            string gpuPw = sensors.GpuPowerWatts.HasValue ? " " + sensors.GpuPowerWatts.Value.ToString("0") + "W" : "";
            // Example: CPU 72°, 3100 rpm, 35 W; GPU 65° at 40% duty with no power reading; battery
            // 80 gives "CPU72° 3100rpm 35W | GPU65° 40% | 80%". The battery part is dropped when
            // the percent is 0 or less.
            var tip = "CPU" + WpfBackend.CpuTemp + "°" + cpuFan + cpuPw + " | GPU" + WpfBackend.GpuTemp + "°" + gpuFan + gpuPw + (bat > 0 ? " | " + bat + "%" : "");
            _trayIcon.SetTooltip(tip);
        }
        catch { _trayIcon.SetTooltip("L-Welvolin"); }
    }

    private void RefreshFromBackend()
    {
        var probe = _backendProbe;
        // Nothing can be refreshed before the probe exists.
        if (probe == null) return;
        // 交互进行中时跳过本轮同步，下一轮自动补上。
        if (WindowInteractionState.Active) return;
        // Errors from the charge-limit monitor are ignored so that the rest of the pass still
        // runs.
        try { CalleVel.Battery.ChargeLimitMonitor.Tick(DateTime.Now); } catch { }
        CalleVel.Hardware.WelvolinHw hw;
        // Each step is wrapped in a UiTrace phase with its own label; brightness and miniled
        // refresh errors are swallowed separately, so one failing step does not stop the pass.
        using (UiTrace.Phase("mini-sync-ec")) { SyncEcOnlyExternalMode(probe); }
        using (UiTrace.Phase("mini-nuc-switch")) { probe.SyncNucQuickSwitches(); }
        using (UiTrace.Phase("mini-camera")) { probe.SyncCameraQuickState(); }
        using (UiTrace.Phase("mini-brightness")) { try { RefreshBrightness(); } catch { } }
        using (UiTrace.Phase("mini-miniled")) { try { RefreshMiniledSwitch(); RefreshOverdriveSwitch(); } catch { } }
        SetTextIfChanged(BackendLine, probe.Snapshot());
        using (UiTrace.Phase("mini-tooltip")) { UpdateTraySensorTooltip(probe); }
        using (UiTrace.Phase("mini-hook-hw")) { HookHardwareState(); }
        // The NUC/UMI family uses its own quick-switch sync; the EC experimental sync runs only on
        // the EC route for other machines.
        if (probe.Hw?.IsNucUmiFamily == true)
        {
            WpfBackend.NucSyncQuickSwitches(probe.Hw);
        }
        else if (_backendRoute == BackendRoute.Ec)
        {
            using (UiTrace.Phase("mini-ec-switch")) { probe.SyncEcExperimentalQuickSwitches(); }
        }
        EnsurePerformanceKeyService();
        try
        {
            var connectedHw = probe.Hw;
            // The generation is 0 when no hw is attached.
            var connectionGeneration = connectedHw?.ConnectionGeneration ?? 0;
            if (probe.Connected && connectedHw != null && connectedHw.IsConnected)
            {
                // 连接代数变化（或首次连接）时恢复灯效并安排重新下发。
                if (connectionGeneration != _lastLightingConnectionGeneration || _lastLightingConnectionGeneration == 0)
                {
                    // The generation is stored before the lighting calls, so a later pass with the
                    // same nonzero generation skips this block.
                    _lastLightingConnectionGeneration = connectionGeneration;
                    RestoreLightingOnStartupAsync();
                    ScheduleLightingReassert();
                    _ = MaybeAutoWelcomeAsync(false);   // 开机自动迎宾灯效（本进程只放一次）
                }
            }
        }
        catch { }
        try { using (UiTrace.Phase("mini-power")) { PowerStatusService.Read(); } } catch { }
        hw = probe.Hw;
        // Everything below needs hw; without it the remaining widgets keep their previous state.
        if (hw == null) return;
        var dgpuGeneration = WpfBackend.DgpuGeneration;
        bool dgpuUnknown = dgpuGeneration == DgpuGenerationKind.Unknown;
        // The GPU stat line is collapsed only when the dGPU generation is unknown, no dGPU was
        // ever seen, and the machine is neither SMU APU kind.
        bool hideGpuStat = dgpuUnknown && !hw.DgpuEverPresent && !(WpfBackend.MachineIsWujieSmuApu || WpfBackend.MachineIsSmuCustomApu);
        GpuStat.Visibility = hideGpuStat ? WpfVisibility.Collapsed : WpfVisibility.Visible;
        RefreshMiniSensorLines();
        using (UiTrace.Phase("mini-igpu"))
        {
            if ((!(WpfBackend.DgpuGeneration == DgpuGenerationKind.Unknown && !hw.DgpuEverPresent)
                    && (WpfBackend.SupportsGpuHotSwap || hw.CanOfferGpuModeSwitch))
                || UiQaShowAll.Enabled)
            {
                // The iGPU visual refresh is throttled to once per 30000 ms of the monotonic tick
                // count. It is eligible only when a dGPU is known or has been seen and hot-swap or
                // mode switching is offered, or when QA show-all is on.
                if ((Environment.TickCount64 - _lastIgpuVisualMs) >= 30000L)
                {
                    _lastIgpuVisualMs = Environment.TickCount64;
                    QueueIgpuVisualRefresh();
                }
            }
        }

        if (WpfBackend.rgb != null)
        {
            string? curKb = (KeyboardEffectCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            // The effect list is rebuilt only when it no longer fits. For a HID keyboard, the
            // selected tag must equal "hid:" plus the current mode; for any other keyboard, a
            // leftover "hid:" tag forces a rebuild.
            if (IsHidKeyboard())
            {
                string wantedKb = "hid:" + WpfBackend.rgb.KbHidMode;
                if (!string.Equals(curKb, wantedKb, StringComparison.Ordinal))
                    FillKeyboardEffects();
            }
            else if (curKb != null && curKb.StartsWith("hid:", StringComparison.Ordinal))
            {
                FillKeyboardEffects();
            }
        }
        string batteryHealth = SettingsText.BatteryHealthText(hw);
        string batteryAlert = hw.BatteryAbnormal ? " · " + WpfStrings.BatteryAbnormal : "";
        int batteryPercent = WindowsBattery.ReadPercent();
        // Percent falls back from the Windows reading to the backend value and then to 0, so a
        // negative value is never shown.
        if (batteryPercent < 0) batteryPercent = WpfBackend.BatteryPercent;
        if (batteryPercent < 0) batteryPercent = 0;
        string batteryState = "";
        try
        {
            var power = System.Windows.Forms.SystemInformation.PowerStatus;
            bool charging = power.BatteryChargeStatus.HasFlag(System.Windows.Forms.BatteryChargeStatus.Charging);
            string source = FormatPowerSource(power.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online);
            var powerRead = PowerStatusService.Read();
            var powerW = powerRead.BatteryRateWatts;
            // The wattage suffix is left out on Obtaza and when the rate is missing or not
            // positive; for example, 45.6 gives " 45.6W" and 45.0 gives " 45W".
            string powerSuffix = !WpfBackend.MachineIsObtaza
                && powerW.HasValue && powerW.Value > 0
                    ? " " + powerW.Value.ToString("0.#") + "W"
                    : "";
            // Charging wins. On AC while not charging, the text reads full at 95% or above and not
            // charging below that; on battery it reads discharging.
            string state = charging
                ? WpfStrings.BatteryCharging + powerSuffix
                : power.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online
                    ? (batteryPercent >= 95 ? WpfStrings.BatteryFull : WpfStrings.BatteryNotCharging)
                    : WpfStrings.BatteryDischarging + powerSuffix;
            batteryState = " · " + source + " · " + state;
        }
        catch { }
        BatteryInfo.Text = WpfStrings.OriginalStyleWindow_xaml_Text_46 + batteryPercent + "%" + batteryState + (string.IsNullOrWhiteSpace(batteryHealth) ? "" : " · " + batteryHealth) + batteryAlert;
        BatteryInfo.ToolTip = batteryHealth;
        SyncNucExternalMode(probe);
        // Mode codes, as used in the switch below: 0 balanced, 1 turbo, 2 silent, 3 or 4 custom, 5
        // extreme.
        int visiblePerfMode = ResolveDisplayMode(probe);
        // Visual sync is on unless the "modeSpy"/"noVisualSync" flag is set; on the EC route it
        // lets the mode read from the GCU override the resolved mode.
        bool spyMode = !DeclarationRuntime.Flag("modeSpy", "noVisualSync");
        if (_backendRoute == BackendRoute.Ec && spyMode && WpfBackend.GcuTryReadVisualMode(out int visualMode))
            visiblePerfMode = visualMode;
        bool gpuOverclockVisible = visiblePerfMode == 1 && probe.GpuOcSupported;
        GpuOverclockSwitch.Visibility = gpuOverclockVisible ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        GpuOverclockSwitch.IsChecked = WpfBackend.GpuOverclockEnabled || WpfBackend.GpuOverclockIntentOn;
        int probeMode = probe.CurrentGpuMode;
        int nativePendingTarget = probe.PendingGpuTarget;
        bool nativePendingActive = probe.HasPendingGpuRestart && nativePendingTarget >= 0;
        // While a GPU switch is waiting for a restart, its target mode is shown instead of the
        // current mode; the buttons are left alone while the GPU prompt is open.
        int displayMode = nativePendingActive ? nativePendingTarget : probeMode;
        if (!_gpuPromptOpen)
            UpdateGpuButtons(displayMode, nativePendingActive);

        bool inFlight = _modeSwitchInFlight;
        // On the EC route with visual sync, any pending mode is cleared unless the visible mode is
        // custom (3).
        if (_backendRoute == BackendRoute.Ec && spyMode && visiblePerfMode != 3)
            _pendingMode = -1;

        bool silentTurboVisible = WideSilentTurboVisible;
        // Silent turbo is displayed only in mode 1, when its option is visible and the remembered
        // turbo sub-mode selects it.
        bool displaySilentTurbo = visiblePerfMode == 1 && silentTurboVisible && ReadRememberedTurboSubMode();

        CurrentModeText.Text = WpfStrings.CurrentPrefix + (visiblePerfMode switch
        {
            2 => WpfStrings.ModeSilent,
            1 => displaySilentTurbo ? WpfStrings.SilentTurbo : silentTurboVisible ? WpfStrings.TurboHighEnergy : WpfStrings.ModeTurbo,
            0 => WpfStrings.ModeBalanced,
            5 => WpfStrings.NucExtremeTurbo,
            3 or 4 => WpfStrings.ModeCustom,
            _ => "—"
        });
        // A pending mode counts as in flight until the backend reports it or 15000 ms pass.
        // Example: pending 2 set at tick T while the backend still reads 0 keeps the buttons
        // untouched at T+10000 and clears the pending mode at T+16000.
        if (!_modeSwitchInFlight && _pendingMode >= 0)
        {
            if (visiblePerfMode == _pendingMode || Environment.TickCount64 - _pendingModeTick > 15000L)
                _pendingMode = -1;
            else
                inFlight = true;
        }
        // While a switch is in flight, the mode buttons are not overwritten, so a stale backend
        // read cannot undo the user's click.
        if (!inFlight)
        {
            SilentModeButton.IsChecked = visiblePerfMode == 2;
            BalancedModeButton.IsChecked = visiblePerfMode == 0;
            if (SilentTurboModeButton != null)
                SilentTurboModeButton.IsChecked = displaySilentTurbo;
            TurboModeButton.IsChecked = visiblePerfMode == 1 && !displaySilentTurbo;
            ExtremeModeButton.IsChecked = visiblePerfMode == 5;
            CustomModeButton.IsChecked = visiblePerfMode is 3 or 4;
            RefreshModeHighlights();
            RefreshFanSpeedRow();
        }
        SyncLightSwitchesFromHardware();
        SyncRefreshRateState();
        RefreshPerfConfigVisibility(visiblePerfMode);
        RefreshPerfConfigSelections();
        // On NUC, turbo is made visible only when no switch is in flight, and the perf config
        // visibility is recomputed after it changes.
        if (WpfBackend.MachineIsIntelNuc)
        {
            // NUC：极速与极致按钮始终可见。
            if (!_modeSwitchInFlight && TurboModeButton.Visibility != WpfVisibility.Visible)
            {
                TurboModeButton.Visibility = WpfVisibility.Visible;
                RefreshPerfConfigVisibility(visiblePerfMode);
            }
            if (ExtremeModeButton.Visibility != WpfVisibility.Visible)
                ExtremeModeButton.Visibility = WpfVisibility.Visible;
            ApplyModeSegmentDensity();
        }
        ApplyModeSegmentDensity();
        BuildMoreSwitches();
        UpdateContentWidth();
        SyncGpuDbForMode(visiblePerfMode, "WPF 后端模式同步");
        if (!inFlight)
        {
            SyncCustomWindowMode(visiblePerfMode);
        }

        var batButtons = new[] { BatteryLongButton, BatteryBalancedButton, BatteryWorkButton };
        int displayLimit = CalleVel.Battery.BatteryControl.ResolveDisplayLimitPercent();
        // The slider is synced only when the toggle is on and the limit is positive. It is not
        // moved while the user holds it (mouse capture within), nor for differences under 0.5.
        if (ChargeSliderToggle.IsChecked == true && displayLimit > 0)
        {
            if (!BatteryLimitSlider.IsMouseCaptureWithin && Math.Abs(BatteryLimitSlider.Value - displayLimit) >= 0.5)
            {
                // Marks the assignment as programmatic for exactly its duration.
                _syncingBatteryLimit = true;
                BatteryLimitSlider.Value = displayLimit;
                _syncingBatteryLimit = false;
            }
            if (BatteryLimitSliderText != null)
            {
                string limitText = displayLimit + "%";
                if (!string.Equals(BatteryLimitSliderText.Text, limitText, StringComparison.Ordinal))
                    SetTextIfChanged(BatteryLimitSliderText, limitText);
            }
        }
        // With the slider or stepped levels, ModeForPercent maps the limit, or else the rounded
        // slider value, to a mode index; otherwise the probe's battery mode is used.
        int selectedBattMode = ChargeSliderToggle.IsChecked == true || ChargeLimitUsesSteppedLevels
            ? ModeForPercent(displayLimit > 0 ? displayLimit : (int)Math.Round(BatteryLimitSlider.Value))
            : probe.BatteryMode;
        // Machines without GCU, Obtaza or NUC/UMI take their mode from BatteryControl's selected
        // percent instead.
        if (ChargeSliderToggle.IsChecked != true && !ChargeLimitUsesSteppedLevels
            && !WpfBackend.MachineGcuConnected && !WpfBackend.MachineIsObtaza && !WpfBackend.MachineIsNucUmiFamily)
        {
            selectedBattMode = ModeForPercent(CalleVel.Battery.BatteryControl.SelectedModePercent());
        }
        // A locked battery mode overrides every value derived above.
        if (BatteryModeLocked)
        {
            selectedBattMode = _batteryModeLockedMode;
            LogBatteryHighlight(selectedBattMode, "刷新·锁定");
        }
        // Indexes 0, 1 and 2 map to the long, balanced and work buttons; -1 or any value above 2
        // leaves all three unchecked.
        for (int mi = 0; mi < batButtons.Length; mi++)
        {
            batButtons[mi].IsChecked = mi == selectedBattMode;
        }
        HighlightChecked(batButtons);
        if (ChargeLimitStatus != null && selectedBattMode >= 0)
        {
            string cur = selectedBattMode switch { 0 => "长效模式", 1 => "平衡模式", 2 => "工作站模式", _ => "未知" };
            SetTextIfChanged(ChargeLimitStatus, "电池档位：" + cur);
        }
        UpdateQuickTileStates();
        if (MoreGroupsPanel != null)
        {
            // Each checkbox that has a string tag mirrors probe.QuickState for that key; untagged
            // ones are left as they are.
            foreach (CheckBox switchButton in EnumerateCheckBoxes(MoreGroupsPanel))
            {
                if (switchButton.Tag is string key)
                    switchButton.IsChecked = probe.QuickState(key);
            }
            UpdateMoreSwitchCount();
        }
    }

    private void PumpMiniSensorLines()
    {
        if (_services == null && _backendProbe == null) return;
        try
        {
            var s = _services?.Sensors.Read() ?? SensorSnapshot.Empty;
            long now = Environment.TickCount64;
            // An unchanged snapshot is skipped for under 3000 ms, so even steady readings redraw
            // every 3 s; a read error skips the redraw.
            if (_lastMiniSnapshot != null && s.Equals(_lastMiniSnapshot) && (now - _miniLastPushTick) < 3000)
                return;
            _lastMiniSnapshot = s;
            _miniLastPushTick = now;
        }
        catch { return; }
        RefreshMiniSensorLines();
    }

    private void RefreshMiniSensorLines()
    {
        if (_services == null && _backendProbe == null) return;
        SetTextIfChanged(CpuStat, SensorLine(true));
        SetTextIfChanged(GpuStat, SensorLine(false));
    }

    private static void SetTextIfChanged(TextBlock target, string? text)
    {
        // Null becomes an empty string, and Text is assigned only on an actual change.
        string next = text ?? string.Empty;
        if (!string.Equals(target.Text, next, StringComparison.Ordinal))
            target.Text = next;
    }

    private string SensorLine(bool cpu)
    {
        var hw = WpfBackend.HwOrProgram;
        var snap = _services?.Sensors.Read();
        // Temperature falls back from the snapshot to HardwareControl and then to WpfBackend; the
        // first positive value wins.
        int temp = cpu ? (snap?.CpuTempC ?? 0) : (snap?.GpuTempC ?? 0);
        if (temp <= 0)
            temp = cpu ? HardwareControl.cpuTemp : HardwareControl.gpuTemp;
        if (temp <= 0)
            temp = cpu ? WpfBackend.CpuTemp : WpfBackend.GpuTemp;

        int rpm = cpu ? (snap?.CpuFanRpm ?? 0) : (snap?.GpuFanRpm ?? 0);
        if (rpm <= 0)
            rpm = cpu ? WpfBackend.CpuFanRpm : WpfBackend.GpuFanRpm;
        string duty = FanDutyText(cpu);
        // 输入未变则复用上次的传感器字符串。
        if (cpu)
        {
            // The cached string is reused when temp, rpm and duty text all match the previous call
            // for the same side.
            if (temp == _lastCpuSensorTemp && rpm == _lastCpuSensorRpm
                && string.Equals(duty, _lastCpuSensorDuty, StringComparison.Ordinal))
                return _lastCpuSensorText;
        }
        else
        {
            if (temp == _lastGpuSensorTemp && rpm == _lastGpuSensorRpm
                && string.Equals(duty, _lastGpuSensorDuty, StringComparison.Ordinal))
                return _lastGpuSensorText;
        }

        string tempText = temp > 0 ? temp + "℃" : "—";
        // Positive rpm shows its value, 0 shows "0rpm" and a negative value shows "—"; for
        // example, CPU 68, 2900 and "45%" give "CPU 68℃   2900rpm 45%".
        string rpmText = rpm > 0 ? rpm + "rpm" : rpm == 0 ? "0rpm" : "—";
        string head = (cpu ? "CPU " : "GPU ") + tempText + "   " + rpmText;
        string result = string.IsNullOrEmpty(duty) ? head : head + " " + duty;
        if (cpu)
        {
            _lastCpuSensorTemp = temp;
            _lastCpuSensorRpm = rpm;
            _lastCpuSensorDuty = duty;
            _lastCpuSensorText = result;
        }
        else
        {
            _lastGpuSensorTemp = temp;
            _lastGpuSensorRpm = rpm;
            _lastGpuSensorDuty = duty;
            _lastGpuSensorText = result;
        }
        return result;
    }

    private static string FanDutyText(bool cpu)
    {
        if (!WpfBackend.FanDutyVisible()) return "";
        var hw = WpfBackend.HwOrProgram;
        int rpmMax = hw.FanRpmPercentDisplayMax;
        int? pct;
        // When a display max rpm is known, the percent is derived from rpm: 2400 rpm with a max of
        // 4800 gives 50%, capped at 100. Stale fan info hides the text.
        if (rpmMax > 0)
        {
            if (!hw.IsFanInfoFresh(WpfBackend.FanInfoMaxAgeMs))
                return "";
            int rpm = cpu ? WpfBackend.CpuFanRpm : WpfBackend.GpuFanRpm;
            pct = rpm < 0 ? null : Math.Min(100, (int)Math.Round(rpm * 100.0 / rpmMax));
        }
        else
        {
            // Without a max rpm, the raw duty is used; a missing or non-positive duty with stale
            // fan info hides the text.
            pct = cpu ? hw.CpuFanDuty : hw.GpuFanDuty;
            if (pct.GetValueOrDefault() <= 0 && !hw.IsFanInfoFresh(WpfBackend.FanInfoMaxAgeMs))
                return "";
        }
        // A missing or negative percent hides the duty text entirely.
        if (pct == null || pct.Value < 0) return "";
        return pct.Value + "%";
    }

    private static void UpdateModeBorders(ToggleButton selected)
    {
        var border = (Brush)Application.Current.Resources["CardBorderBrush"];
        var backgroundBrush = (Brush)Application.Current.Resources["ControlBrush"];
        var font = (WpfFontFamily)Application.Current.Resources["AppFontFamily"];
        var boldFont = (WpfFontFamily)Application.Current.Resources["AppFontBoldFamily"];
        // Every ToggleButton sibling in the selected button's parent Panel is first reset to the
        // normal border, background and font.
        foreach (var child in ((System.Windows.Controls.Panel)selected.Parent).Children)
        {
            if (child is ToggleButton b)
            {
                b.BorderBrush = border;
                b.BorderThickness = new Thickness(1);
                b.Background = backgroundBrush;
                b.FontFamily = font;
                b.FontWeight = WpfFontWeights.Normal;
            }
        }
        string? color = selected.Tag as string;
        if (color != null)
        {
            // The Tag holds a color string; the selected button gets a 3 px border in that color
            // and a background of the same color at alpha 48 of 255.
            var c = (WpfColor)WpfColorConverter.ConvertFromString(color);
            selected.BorderBrush = new SolidColorBrush(c);
            selected.BorderThickness = new Thickness(3);
            selected.Background = new SolidColorBrush(WpfColor.FromArgb(48, c.R, c.G, c.B));
            selected.FontFamily = boldFont;
            selected.FontWeight = WpfFontWeights.Bold;
        }
    }
}
