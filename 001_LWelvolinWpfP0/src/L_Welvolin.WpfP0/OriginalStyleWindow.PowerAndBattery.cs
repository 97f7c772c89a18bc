/*
 * Reacts to Windows power, session and preference events for the main window, and also runs
 * quick-tile drag reordering and the battery and charge-limit panels. Suspend records the
 * keyboard-light toggle, releases the GPU overclock and pauses local sampling. Resume queues two
 * delayed passes on the UI thread: one after 1.5 s for lighting and welcome, and one after 8 s for
 * sampling, the display replay, the GPU overclock and the CPU tuning. Every mode event except
 * Suspend goes through SchedulePowerSettle, which debounces with a generation counter.
 * OnPowerSettledAsync then acts only when the AC/battery source has actually changed.
 * ApplyBatteryLimitVisibility decides which charge rows show and starts
 * InitBatteryLimitControlsAsync once.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using CalleVel;
using CalleVel.Battery;
using CalleVel.Backend.Aoostar;
using CalleVel.Backend.GameLift;
using CalleVel.Backend.Welvolin;
using CalleVel.Backend.Unifan;
using CalleVel.Contracts;
using CalleVel.Display;
using CalleVel.Hardware;
using CalleVel.Helpers;
using CalleVel.Lighting;
using CalleVel.Mode;
using CalleVel.Smart;
using CalleVel.Welcome;
using L_Welvolin.WpfP0.Effects;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using Forms = System.Windows.Forms;

namespace L_Welvolin.WpfP0;

public partial class OriginalStyleWindow : Window
{
    /// <summary>
    /// Clearing the flag first makes repeated calls no-ops. SystemEvents events are static and keep
    /// a reference to this window until removed. Each removal has its own try, so one failure still
    /// lets the rest run.
    /// </summary>
    private void UnhookPowerSessionEvents()
    {
        if (!_powerSessionEventsHooked) return;
        _powerSessionEventsHooked = false;
        try { SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
        try { SystemEvents.SessionSwitch -= OnSessionSwitch; } catch { }
        try { SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged; } catch { }
        try { if (Application.Current != null) Application.Current.SessionEnding -= OnAppSessionEnding; } catch { }
    }

    /// <summary>
    /// Suspend returns early. Only Resume and the other modes reach SchedulePowerSettle at the end.
    /// </summary>
    void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
        {
            // Read while the toggle still shows the pre-sleep state.
            _sleepKeyboardLightWasOn = KeyboardLightSwitch.IsChecked == true;
            try { WpfBackend.ResetDgpuOverclockForSleep(); } catch { }
            try { CalleVel.HardwareControl.SuspendLocalSamplingForDisplayOff(); } catch { }
            Logger.WriteLine($"[power] Suspend：记录键盘灯={(_sleepKeyboardLightWasOn ? WpfStrings.IgpuSavingOnPreview_Content : WpfStrings.OriginalStyleWindow_Content_5)} · 已释放NVAPI/暂停采样");
            return;
        }
        if (e.Mode == PowerModes.Resume)
        {
            // Stamped in Environment.TickCount64 milliseconds, the same clock
            // MarkResumeShowSuppression uses.
            _lastWakeRestoreTick = Environment.TickCount64;
            MarkResumeShowSuppression("PowerModes.Resume");
            // Reset so that MaybeAutoWelcomeAsync can run again for this wake.
            _welcomeSentForWake = false;
            // Waits off the UI thread, then marshals back through the Dispatcher because the
            // restore methods touch controls. The three steps are awaited in turn, so lighting
            // finishes before the keyboard light, and both finish before the welcome.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1500).ConfigureAwait(false);
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await RestoreLightingOnStartupAsync();
                    await RestoreKeyboardLightAfterWakeAsync();
                    await MaybeAutoWelcomeAsync(wake: true);
                }));
            });
            // A separate, later pass. Each step below has its own try, so a failure in the display
            // replay does not skip the GPU or CPU restore.
            _ = Task.Run(async () =>
            {
                // 给背光/屏幕开启动画和 EC 唤醒一个缓冲。
                await Task.Delay(8000).ConfigureAwait(false);
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // 唤醒后重新放行后台本地采样。
                    try { CalleVel.HardwareControl.ResumeLocalSamplingAfterDisplayOn(); } catch { }
                    try
                    {
                        await DisplayToggleRestore.RunOnceAsync();
                        Logger.WriteLine("[display-restore] 唤醒后按记忆重放完成");
                    }
                    catch { }
                    try
                    {
                        // The overclock is reapplied only when a probe exists, the overclock
                        // intent flag is on and ResolveDisplayMode returns 1.
                        if (_backendProbe != null
                            && WpfBackend.GpuOverclockIntentOn
                            && ResolveDisplayMode(_backendProbe) == 1)
                        {
                            bool ok = await ApplyGpuOverclockSettingAsync(true);
                            Logger.WriteError($"[gpu-oc] 唤醒后恢复超频 ⇒ {ok}");
                        }
                    }
                    catch { }
                    try
                    {
                        // Runs on the thread pool so the UI thread is not held. A failed result is
                        // logged, and so is an exception.
                        var coResult = await System.Threading.Tasks.Task.Run(() => CpuTuningService.ReapplyAfterResume());
                        Logger.WriteLine($"[cpu-co] 唤醒后重放 ⇒ success={coResult.Success} · {coResult.Detail}");
                    }
                    catch (Exception ex) { Logger.WriteLine($"[cpu-co] 唤醒后重放异常：{ex.Message}"); }
                }));
            });
        }
        // Debounced, so a burst of mode events yields a single settle pass.
        SchedulePowerSettle();
    }

    /// <summary>
    /// This event can arrive off the UI thread. The config check is repeated inside the dispatcher
    /// callback because the setting may change before it runs. The theme is reapplied only when the
    /// resolved theme differs from _dark.
    /// </summary>
    void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        if (!AppConfig.Is("ui_theme_follow_system")) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (!AppConfig.Is("ui_theme_follow_system")) return;
            bool dark = ResolveStartupDarkTheme();
            if (dark != _dark)
            {
                ApplyThemeFromSettings(dark);
                Logger.WriteLine($"[theme] 跟随系统：UserPreferenceChanged ⇒ {(dark ? "深色" : "浅色")}");
            }
        });
    }

    /// <summary>
    /// Unlock, console connect and logon all count as returning to the session. The CPU temperature
    /// reapply runs only when a SessionLock was seen first, and only once per lock, because the
    /// flag is cleared here.
    /// </summary>
    void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        if (e.Reason is SessionSwitchReason.SessionUnlock
                     or SessionSwitchReason.ConsoleConnect
                     or SessionSwitchReason.SessionLogon)
        {
            MarkResumeShowSuppression("SessionSwitch:" + e.Reason);
            try { ProcessHelper.KillSmartDisplayControl(); }
            catch (Exception ex) { Logger.WriteLine($"[power] KillSmartDisplayControl 失败（已吞掉）：{ex.Message}"); }
            // Fire-and-forget; the handler does not wait for lighting reconciliation.
            _ = ReconcileLightingPowerAsync();
            if (_sessionLocked)
            {
                _sessionLocked = false;
                CpuTempReapplyService.ReapplyAfterUnlockAsync();
                Logger.WriteLine("[power] 解锁后重放 CPU 温度墙（旧 AutoCPUTemp 等价）");
            }
            Logger.WriteLine($"[power] SessionSwitch 恢复：{e.Reason}");
        }
        else if (e.Reason == SessionSwitchReason.SessionLock)
        {
            _sessionLocked = true;
            Logger.WriteLine("[power] SessionSwitch 锁定");
        }
    }

    /// <summary>
    /// The clean-exit markers are written before the battery call, so a failure in AutoBattery
    /// cannot prevent them.
    /// </summary>
    void OnAppSessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        MarkCleanExitForShutdown("SessionEnding");
        try { BatteryControl.AutoBattery(desired: false); }
        catch (Exception ex) { Logger.WriteLine($"[power] SessionEnding AutoBattery 失败（已吞掉）：{ex.Message}"); }
    }

    /// <summary>
    /// 90000 ms is 90 s past now. For example, a tick of 1,000,000 suppresses until 1,090,000.
    /// </summary>
    void MarkResumeShowSuppression(string reason)
    {
        _resumeShowSuppressUntil = Environment.TickCount64 + 90000;
        Logger.WriteLine($"[power] 唤醒后 90 秒内抑制「第二实例唤起主界面」（来源={reason}{WpfStrings.ClosingParen}");
    }

    /// <summary>
    /// Each call bumps the generation. After 2 s, only the task whose generation is still current
    /// proceeds. For example, with a call at t=0 (gen 5) and another at t=1.5 s (gen 6), the gen-5
    /// task sees 6 at t=2 and exits, while gen 6 runs at t=3.5 s. The check is repeated on the
    /// dispatcher because a newer call may land in between.
    /// </summary>
    void SchedulePowerSettle()
    {
        var generation = Interlocked.Increment(ref _powerSettleGeneration);
        _ = Task.Run(async () =>
        {
            await Task.Delay(2000).ConfigureAwait(false);
            if (generation != Volatile.Read(ref _powerSettleGeneration)) return;
            await Dispatcher.BeginInvoke(async () =>
            {
                if (generation != Volatile.Read(ref _powerSettleGeneration)) return;
                await OnPowerSettledAsync();
            });
        });
    }

    /// <summary>
    /// Returns unless the AC-online state differs from the last one handled, so settle passes
    /// caused by other power events change nothing. The steps that follow run in a fixed order, and
    /// most are wrapped so a failure lets the later steps still run.
    /// </summary>
    async Task OnPowerSettledAsync()
    {
        var onLine = Forms.SystemInformation.PowerStatus.PowerLineStatus == Forms.PowerLineStatus.Online;
        if (onLine == _lastPowerLineOnline) return;
        _lastPowerLineOnline = onLine;
        ApplyPerfBatteryLock();
        Logger.WriteLine($"[power] 电源来源变化 ⇒ {(onLine ? WpfStrings.OverlayExternalPower : "电池")}");
        try { BatteryControl.AutoBattery(desired: false); }
        catch (Exception ex) { Logger.WriteLine($"[power] AutoBattery 失败（已吞掉）：{ex.Message}"); }
        try
        {
            var perfMode = PerfModeService.Instance;
            if (perfMode != null)
                await perfMode.ReplayAsync(WpfStrings.PowerSourceChangedReason, includeLight: true);
        }
        catch (Exception ex) { Logger.WriteLine($"[power] 自动性能模式失败（已吞掉）：{ex.Message}"); }
        await EnforceEcBatteryModeLockAsync(WpfStrings.PowerSourceChangedReason);
        try { await ReconcileLightingPowerAsync(); }
        catch (Exception ex) { Logger.WriteLine($"[power] 灯光电源跟随失败（已吞掉）：{ex.Message}"); }
        try { ScreenControl.AutoScreen(desired: false); }
        catch (Exception ex) { Logger.WriteLine($"[power] 自动刷新率失败（已吞掉）：{ex.Message}"); }
        try
        {
            // The iGPU saving switch runs only when acpi_igpu_auto is nonzero and the probe
            // reports the auto GPU mode. A null probe skips it.
            if (AppConfig.Get("acpi_igpu_auto", 0) != 0)
            {
                if (_backendProbe?.CurrentGpuMode == BackendProbe.GcuModeAuto)
                    await SwitchAcpiIgpuSavingAsync("AUTO");
            }
        }
        catch (Exception ex) { Logger.WriteLine($"[power] 自动核显省电失败（已吞掉）：{ex.Message}"); }
    }

    /// <summary>
    /// Interlocked.Exchange lets only the first caller through, even if several shutdown paths
    /// race. The flag is set before writing, so a failed write is not retried.
    /// </summary>
    void MarkCleanExitForShutdown(string reason)
    {
        if (Interlocked.Exchange(ref _cleanExitMarked, 1) != 0) return;
        try
        {
            WpfBackend.MarkCpuCoCleanExit(reason);
            WpfBackend.MarkGpuOcCleanExit(reason);
            Logger.WriteLine($"[power] 已写 clean-exit marker（{reason}{WpfStrings.ClosingParen}");
        }
        catch (Exception ex) { Logger.WriteLine($"[power] clean-exit marker 失败（已吞掉）：{ex.Message}"); }
    }

    static bool IsStartupLaunch() => StartupPopupGate.IsStartupLaunch;

    /// <summary>
    /// Returns when the window has no handle yet, which is the case before its source is created.
    /// </summary>
    private void HideMinMaxButtons()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;

        // The 64-bit pointer value is masked as a long, then written back with both bits cleared
        // and the other style bits untouched.
        var styleVal = GetWindowLongPtr(hwnd, GWL_STYLE);
        long style = styleVal.ToInt64();
        style &= ~0x00010000L;  // WS_MAXIMIZEBOX
        style &= ~0x00020000L;  // WS_MINIMIZEBOX
        SetWindowLongPtr(hwnd, GWL_STYLE, (IntPtr)style);
    }

    /// <summary>挂上快捷磁贴的拖动排序。</summary>
    private void InitializeQuickTileDrag()
    {
        QuickTileGrid.PreviewMouseLeftButtonDown += QuickTileGrid_PreviewMouseLeftButtonDown;
        QuickTileGrid.PreviewMouseMove += QuickTileGrid_PreviewMouseMove;
        QuickTileGrid.DragOver += (_, e) => { _ghostAdorner?.SetPosition(e.GetPosition(QuickTileGrid)); e.Effects = DragDropEffects.Move; e.Handled = true; };
        QuickTileGrid.Drop += QuickTileGrid_Drop;
    }

    /// <summary>
    /// Remembers the pressed tile and its start point. CustomTile is never picked up, so it stays
    /// in place.
    /// </summary>
    private void QuickTileGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragTile = FindAncestor<ToggleButton>(e.OriginalSource as DependencyObject);
        if (ReferenceEquals(_dragTile, CustomTile)) { _dragTile = null; return; }
        _dragStart = e.GetPosition(QuickTileGrid);
    }

    private void QuickTileGrid_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragTile == null || e.LeftButton != MouseButtonState.Pressed) return;
        var pos = e.GetPosition(QuickTileGrid);
        // A drag starts only once the pointer moves 8 units or more on either axis. A move of (5,
        // 7) stays a click, while (9, 0) starts the drag.
        if (Math.Abs(pos.X - _dragStart.X) < 8 && Math.Abs(pos.Y - _dragStart.Y) < 8) return;
        // Cleared before DoDragDrop so that move events during the drag do not start a second one.
        var drag = _dragTile; _dragTile = null;

        // 拖动幽灵：复制原磁贴跟随鼠标
        _ghostLayer = AdornerLayer.GetAdornerLayer(QuickTileGrid);
        _ghostAdorner = new DragGhostAdorner(QuickTileGrid, drag);
        _ghostLayer?.Add(_ghostAdorner);
        _ghostAdorner.SetPosition(Mouse.GetPosition(QuickTileGrid));

        // DoDragDrop returns only when the drag ends. The finally block removes the ghost whether
        // the tile was dropped, cancelled or threw.
        try { DragDrop.DoDragDrop(drag, drag, DragDropEffects.Move); }
        finally
        {
            _ghostLayer?.Remove(_ghostAdorner);
            _ghostAdorner = null; _ghostLayer = null;
        }
    }

    /// <summary>
    /// The dragged tile is removed before the target index is looked up, so it lands just before
    /// the target. For example, with [A,B,C,D], dropping A on C gives [B,C,D], then index 1, then
    /// [B,A,C,D]. Dropping D on B gives [A,D,B,C]. CustomTile is refused as both source and target.
    /// </summary>
    private void QuickTileGrid_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(ToggleButton)) is not ToggleButton dragged
            || ReferenceEquals(dragged, CustomTile)) return;
        var target = FindAncestor<ToggleButton>(e.OriginalSource as DependencyObject);
        if (target == null || ReferenceEquals(target, CustomTile) || ReferenceEquals(target, dragged)) return;
        QuickTileGrid.Children.Remove(dragged);
        var idx = QuickTileGrid.Children.IndexOf(target);
        QuickTileGrid.Children.Insert(idx < 0 ? 0 : idx, dragged);
        // One column per tile keeps all tiles in a single row. Math.Max keeps the count at least
        // 1.
        QuickTileGrid.Columns = Math.Max(1, QuickTileGrid.Children.Count);
        SaveCurrentQuickTileOrder();
        StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_9;
    }

    /// <summary>
    /// Forces the direct GPU segment and the long battery segment on, with their siblings off and
    /// the highlight matching.
    /// </summary>
    private void NormalizeSegmentDefaults()
    {
        GpuEcoButton.IsChecked = false;
        GpuHybridButton.IsChecked = false;
        GpuDirectButton.IsChecked = true;
        HighlightSegment(GpuDirectButton);

        BatteryLongButton.IsChecked = true;
        BatteryBalancedButton.IsChecked = false;
        BatteryWorkButton.IsChecked = false;
        HighlightSegment(BatteryLongButton);
    }

    /// <summary>
    /// The slider toggle is on only when stepped levels are not in use and charge_limit_slider is
    /// set. The slider, its text and the gate row follow that toggle.
    /// </summary>
    private void InitBatteryControls()
    {
        ApplyBatteryLimitVisibility();
        ChargeSliderToggle.IsChecked = !ChargeLimitUsesSteppedLevels && AppConfig.Is("charge_limit_slider");
        BatteryLimitSlider.Visibility = ChargeSliderToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (BatteryLimitSliderText != null) BatteryLimitSliderText.Visibility = ChargeSliderToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RefreshChargeGatePinRow(ChargeSliderToggle.IsChecked == true);
        // The flag is raised while Value and the label are set programmatically, so code watching
        // it can tell the change did not come from the user.
        _syncingBatteryLimit = true;
        var showLow = BatteryControl.ResolveDisplayLimitPercent();
        BatteryLimitSlider.Value = showLow;
        if (BatteryLimitSliderText != null) BatteryLimitSliderText.Text = $"{showLow}%";
        _syncingBatteryLimit = false;
        ApplyBatterySliderStage();
    }

    /// <summary>
    /// Leaves all three battery mode buttons enabled and fully opaque.
    /// </summary>
    private void ApplyBatterySliderStage()
    {
        foreach (var t in new[] { BatteryLongButton, BatteryBalancedButton, BatteryWorkButton })
        {
            t.IsEnabled = true;
            t.Opacity = 1;
        }
    }

    /// <summary>跟随滑块显隐「充电门控保持」开关。</summary>
    private void RefreshChargeGatePinRow(bool sliderVisible)
    {
        // The toggle may be absent. When reading ChargeGateEnabled throws, it falls back to
        // unchecked.
        if (ChargeGatePinToggle == null) return;
        ChargeGatePinToggle.Visibility = sliderVisible ? Visibility.Visible : Visibility.Collapsed;
        try { ChargeGatePinToggle.IsChecked = WpfBackend.ChargeGateEnabled; }
        catch { ChargeGatePinToggle.IsChecked = false; }
    }

    /// <summary>
    /// The choice is saved and flushed at once. Turning it off also releases the gate immediately,
    /// rather than waiting for a later write.
    /// </summary>
    private void ChargeGatePinToggle_Click(object sender, RoutedEventArgs e)
    {
        var on = ChargeGatePinToggle.IsChecked == true;
        AppConfig.Set(WpfBackend.ChargeGateConfigKey, on ? 1 : 0);
        AppConfig.Flush();
        Logger.WriteError(on
            ? "[charge-gate] 界面开关打开：写完不再还原门控（0x7C3 保持 4）"
            : "[charge-gate] 界面开关关闭：门控改回临时模式，并立刻还原原值");
        if (!on) WpfBackend.ChargeGateReleaseNow();
    }

    /// <summary>
    /// The status line changes only when the write-back returns a non-empty detail.
    /// </summary>
    private async System.Threading.Tasks.Task WriteBackFullChargeAfterSliderOffAsync()
    {
        var result = await ChargeLimitApplyService.WriteBackFullChargeAsync(_backendProbe?.Hw);
        if (result.Detail.Length > 0) StatusText.Text = result.Detail;
    }

    /// <summary>
    /// Support needs a hardware probe plus any one of three checks; an exception counts as
    /// unsupported. The WMI charge rows need WMI and support, while the slider toggle needs support
    /// without WMI or stepped levels, so the two never show together. The async loader starts only
    /// the first time support is seen.
    /// </summary>
    private void ApplyBatteryLimitVisibility()
    {
        var supported = false;
        try
        {
            var hw = _backendProbe?.Hw;
            supported = hw != null &&
                        (BatteryLimitPanel.IsSupportedBoard(hw) || WpfBackend.MachineIsNucUmiFamily ||
                         EcTransportHardwareAvailable());
        }
        catch { supported = false; }

        var vis = supported ? Visibility.Visible : Visibility.Collapsed;
        var wmi = ChargeLimitUsesWmiMailbox;
        // 电池模式行无条件显示。
        BatteryModePanel.Visibility = Visibility.Visible;
        var chargeLimitRowVisible = wmi && vis == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        ChargeLimitRow.Visibility = chargeLimitRowVisible;
        ChargeLimitInputRow.Visibility = chargeLimitRowVisible;
        ChargeLimitStatus.Visibility = vis;
        ChargeSliderToggle.Visibility = vis == Visibility.Visible && !wmi && !ChargeLimitUsesSteppedLevels
            ? Visibility.Visible
            : Visibility.Collapsed;
        RefreshXingyaoChargeLimitUi();
        if (!supported) return;
        if (!_batteryLimitLoaded)
        {
            _batteryLimitLoaded = true;
            _ = InitBatteryLimitControlsAsync();
        }
    }

    /// <summary>
    /// Hidden entirely off the Xingyao platform. The boxes are filled only on the first successful
    /// read, so later refreshes update just the status text and keep what the user typed. The
    /// exception path shows the row and status but leaves the button row as it was.
    /// </summary>
    private void RefreshXingyaoChargeLimitUi()
    {
        try
        {
            if (!IsXingyaoPlatform)
            {
                XingyaoChargeRow.Visibility = Visibility.Collapsed;
                XingyaoChargeButtonRow.Visibility = Visibility.Collapsed;
                XingyaoChargeStatus.Visibility = Visibility.Collapsed;
                return;
            }
            XingyaoChargeRow.Visibility = Visibility.Visible;
            XingyaoChargeButtonRow.Visibility = Visibility.Visible;
            XingyaoChargeStatus.Visibility = Visibility.Visible;
            if (WpfBackend.XingyaoReadChargeLimit(out var en, out var lo, out var hi, out var detail))
            {
                if (!_xingyaoChargeLoaded)
                {
                    _xingyaoChargeLoaded = true;
                    XingyaoChargeEnable.IsChecked = en;
                    XingyaoChargeLowBox.Text = lo.ToString();
                    XingyaoChargeHighBox.Text = hi.ToString();
                }
                XingyaoChargeStatus.Text = detail;
            }
            else
            {
                XingyaoChargeStatus.Text = $"PMC2 读取失败：{detail}（可点「保存阈值」尝试写入）";
            }
        }
        catch (Exception ex)
        {
            if (IsXingyaoPlatform)
            {
                XingyaoChargeRow.Visibility = Visibility.Visible;
                XingyaoChargeStatus.Visibility = Visibility.Visible;
                XingyaoChargeStatus.Text = $"PMC2 状态读取异常：{ex.GetType().Name}";
            }
        }
    }

    /// <summary>
    /// Both boxes must parse as integers from 0 to 100. For example, "80" and "101" are rejected
    /// with a message and nothing is sent.
    /// </summary>
    private async void XingyaoChargeApply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!int.TryParse(XingyaoChargeLowBox.Text.Trim(), out var low)
                || !int.TryParse(XingyaoChargeHighBox.Text.Trim(), out var high)
                || low < 0 || low > 100 || high < 0 || high > 100)
            {
                XingyaoChargeStatus.Text = "星耀限充参数必须是 0–100 的整数";
                return;
            }
            var enabled = XingyaoChargeEnable.IsChecked == true;
            // The PMC2 write runs off the UI thread. Its result and detail come back as a tuple
            // for display and logging.
            var (ok, detail) = await Task.Run(() =>
            {
                var ok = WpfBackend.XingyaoApplyChargeLimit(enabled, low, high, out var d);
                return (ok, d);
            });
            XingyaoChargeStatus.Text = detail;
            StatusText.Text = ok ? "星耀充电上限已下发" : "星耀充电上限下发失败";
            Logger.WriteError($"[xingyao-pmc2] {detail}");
        }
        catch (Exception ex)
        {
            XingyaoChargeStatus.Text = $"星耀充电上限异常：{ex.GetType().Name} {ex.Message}";
        }
    }

    /// <summary>
    /// On success the enable box is unchecked to match the restored default. On failure only the
    /// status text changes.
    /// </summary>
    private async void XingyaoChargeRestore_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var (ok, detail) = await Task.Run(() =>
            {
                var ok = WpfBackend.XingyaoRestoreChargeLimit(out var d);
                return (ok, d);
            });
            XingyaoChargeStatus.Text = detail;
            if (ok)
            {
                XingyaoChargeEnable.IsChecked = false;
                StatusText.Text = "星耀充电限充已恢复默认";
            }
            else
            {
                StatusText.Text = "星耀充电限充恢复失败";
            }
            Logger.WriteError($"[xingyao-pmc2] {detail}");
        }
        catch (Exception ex)
        {
            XingyaoChargeStatus.Text = $"星耀恢复默认异常：{ex.GetType().Name} {ex.Message}";
        }
    }

    /// <summary>
    /// Returns early unless BatteryLimitPanel supports the board, even when visibility allowed
    /// other routes. When _services is null the state is null and the controls are disabled.
    /// </summary>
    private async System.Threading.Tasks.Task InitBatteryLimitControlsAsync()
    {
        try
        {
            if (_backendProbe?.Hw is not { } hw || !BatteryLimitPanel.IsSupportedBoard(hw)) return;

            // 用 Task.Run 包一下，避免 UI 线程被底层读取阻塞。
            var state = await System.Threading.Tasks.Task.Run(() => _services?.ChargeLimit.Read());
            if (state?.Supported == true)
            {
                var lo = state.LowPercent;
                var hi = state.HighPercent;
                var mode = state.Mode;
                // Clamped for display, with low between 1 and 99 and high between 2 and 100. For
                // example, a low of 0 shows as 1 and a high of 105 as 100.
                ChargeLimitLowBox.Text = Math.Clamp(lo, 1, 99).ToString();
                ChargeLimitHighBox.Text = Math.Clamp(hi, 2, 100).ToString();
                ChargeLimitSwitch.IsChecked = state.Enabled;
                // The applied text and verdict suffix appear only when the mode reads 72. Any
                // other mode shows the not-enabled text.
                var verdictSuffix = mode == 72 ? WpfBackend.ChargeLimitVerdictSuffix : "";
                ChargeLimitStatus.Text = (mode == 72
                    ? WpfStrings.ChargeAppliedPrefix + hi + WpfStrings.ChargeStartSeparator + lo + "%" + WpfStrings.ClosingParen
                    : WpfStrings.ChargeNotEnabled) + verdictSuffix;
            }
            else
            {
                ChargeLimitSwitch.IsEnabled = false;
                ChargeLimitApplyButton.IsEnabled = false;
                ChargeLimitLowBox.IsEnabled = false;
                ChargeLimitHighBox.IsEnabled = false;
                ChargeLimitStatus.Text = WpfStrings.OriginalStyleWindow_xaml_Text_16;
            }
        }
        catch (Exception ex)
        {
            ChargeLimitSwitch.IsEnabled = false;
            ChargeLimitApplyButton.IsEnabled = false;
            ChargeLimitStatus.Text = WpfStrings.OriginalStyleWindow_xaml_Text_17 + ex.Message;
        }
    }

    /// <summary>
    /// Exceptions are swallowed, and an unsupported state leaves the controls unchanged. This
    /// refresh words the status from Enabled rather than from the mode.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshBatteryLimitStateAsync()
    {
        try
        {
            var state = await System.Threading.Tasks.Task.Run(() => _services?.ChargeLimit.Read());
            if (state?.Supported == true)
            {
                ChargeLimitSwitch.IsChecked = state.Enabled;
                ChargeLimitStatus.Text = state.Enabled
                    ? WpfStrings.ChargeAppliedPrefix + state.HighPercent + WpfStrings.ChargeStartSeparator + state.LowPercent + "%" + WpfStrings.ClosingParen
                    : WpfStrings.ChargeNotEnabled;
            }
        }
        catch { }
    }
}
