/*
 * Handles the window's dock buttons, its mode toggle buttons, the hardware performance key, and
 * the restoring of keyboard light and performance mode after recovery or at startup. Dock clicks
 * are sent by their Tag text to WideDockActionAsync. Mode clicks map each toggle to a mode number:
 * Balanced 0, both turbo buttons 1, Silent 2, Custom 3 and Extreme 5. Before awaiting
 * SwitchModeAsync, they record the target in _pendingMode and the time in _pendingModeTick. The
 * performance key takes one of three routes: the EC route cycles the mode itself, the NUC-like
 * route cycles it only if the firmware has not already switched, and any other machine leaves the
 * switch to GCU observation. Startup restore resends a remembered boot mode when the firmware
 * disagrees, and then enforces the battery mode lock on every path.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Threading;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.GPU;
using CalleVel.Hardware;
using CalleVel.Mode;
using CalleVel.Platforms.Surface;
using CalleVel.Platforms.Welvolin;
using CalleVel.Platforms.Huawei;
    using L_Welvolin.WpfP0.Resources;

namespace L_Welvolin.WpfP0;
public partial class OriginalStyleWindow : Window
{
    /// <summary>
    /// Only buttons whose Tag is a string are dispatched; any other sender is ignored.
    /// </summary>
    private async void DockButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tag })
            await WideDockActionAsync(tag);
    }

    /// <summary>停靠栏动作（按 Tag 名）；宽屏停靠栏也走这里。</summary>
    internal async Task WideDockActionAsync(string tag)
    {
        // A tag not listed below falls through and does nothing.
        switch (tag)
        {
            case "退出":
                Close();
                System.Windows.Application.Current.Shutdown();
                return;
            case "设置":
                new SettingsWindow(this).ShowDialog();
                return;
            case "检查更新":
                // This is called without await, so the dock action returns without waiting for the
                // update check.
                CheckForUpdatesAsync();
                return;
            case "悬浮窗":
                ToggleTrayOverlay();
                // The status text reflects visibility after the toggle; a null overlay window
                // counts as closed.
                StatusText.Text = _overlayWindow?.IsVisible == true ? L_Welvolin.WpfP0.Resources.WpfStrings.OverlayOpened : L_Welvolin.WpfP0.Resources.WpfStrings.OverlayClosed;
                return;
            case "赞助":
                new SponsorWindow { Owner = this }.ShowDialog();
                return;
            case "诊断":
                await ExportDiagnosticPackAsync();
                return;
        }
    }

    private async void ModeButton_Click(object sender, RoutedEventArgs e)
    {
        // On NUC/UMI machines the clicked toggle is unchecked at once and the other toggles are
        // not touched. The status text here uses the string form of the button's Content.
        if (L_Welvolin.WpfP0.Services.WpfBackend.MachineIsNucUmiFamily)
        {
            if (sender is ToggleButton nucTb)
                nucTb.IsChecked = false;
            StatusText.Text = L_Welvolin.WpfP0.Resources.WpfStrings.OriginalStyleWindow_xaml_Text_30 + ((sender as ToggleButton)?.Content?.ToString());

            // Both turbo buttons give mode 1, but this route passes no sub-turbo flag. An unknown
            // sender gives -1, which causes no switch.
            int nucMode = sender == SilentModeButton ? 2
                        : sender == BalancedModeButton ? 0
                        : sender == SilentTurboModeButton ? 1
                        : sender == TurboModeButton ? 1
                        : sender == ExtremeModeButton ? 5
                        : sender == CustomModeButton ? 3
                        : -1;

            if (nucMode >= 0 && _backendProbe is not null)
            {
                // Unlike the other route, Custom here opens the form with switchMode true and does
                // not call SwitchModeAsync first.
                if (nucMode == 3)
                {
                    // The pending target and the time of the request are set before the await, so
                    // they already hold while the switch is in progress.
                    _pendingMode = 3;
                    _pendingModeTick = Environment.TickCount64;
                    await OpenCustomModeFormAsync(switchMode: true);
                }
                else
                {
                    _pendingMode = nucMode;
                    _pendingModeTick = Environment.TickCount64;
                    await SwitchModeAsync(nucMode, null);
                }
            }
            return;
        }

        // Every toggle in ModeGrid is cleared so that only the clicked one ends up checked.
        foreach (var child in ModeGrid.Children)
        {
            if (child is ToggleButton tbReset)
                tbReset.IsChecked = false;
        }
        if (sender is ToggleButton tb)
        {
            tb.IsChecked = true;
            UpdateModeBorders(tb);
            // If Content is not a TextBlock, only the prefix is shown.
            StatusText.Text = L_Welvolin.WpfP0.Resources.WpfStrings.OriginalStyleWindow_xaml_Text_30 + (tb.Content as TextBlock)?.Text;

            int mode = tb == SilentModeButton ? 2
                     : tb == BalancedModeButton ? 0
                     : tb == SilentTurboModeButton ? 1
                     : tb == TurboModeButton ? 1
                     : tb == ExtremeModeButton ? 5
                     : tb == CustomModeButton ? 3
                     : -1;

            // This flag tells apart the two buttons that share mode 1: true for silent turbo,
            // false for turbo, null for any other button.
            bool? subTurbo = ReferenceEquals(tb, SilentTurboModeButton) ? true
                           : ReferenceEquals(tb, TurboModeButton) ? false
                           : null;

            // 选自定义档：切到自定义档（模式号 3）后再弹出表单。
            if (ReferenceEquals(tb, CustomModeButton))
            {
                // The custom path does not check _backendProbe. It switches to mode 3 first and
                // then opens the form.
                _pendingMode = 3;
                _pendingModeTick = Environment.TickCount64;
                await SwitchModeAsync(3);
                await OpenCustomModeFormAsync(switchMode: true);
                return;
            }

            // For -1 or a missing probe nothing is switched, although the button stays checked.
            if (mode >= 0 && _backendProbe is not null)
            {
                _pendingMode = mode;
                _pendingModeTick = Environment.TickCount64;
                await SwitchModeAsync(mode, subTurbo);
            }
        }
    }

    /// <summary>
    /// This is an async void handler, so no caller can catch its errors; every exception is logged
    /// here instead.
    /// </summary>
    private async void OnPerformanceKeyPressed()
    {
        try
        {
            var probe = _backendProbe;
            if (probe == null)
                return;
            bool machineIsNucLike = IsNucLike();

            // An override handler gets the first chance at the key; if it handles it, nothing else
            // runs.
            if (await TryHandlePerformanceKeyOverrideAsync())
                return;

            if (EcLocalControl)
            {
                // The GCU visual mode is preferred, and the probe's display mode is the fallback.
                int modeBeforeKey = L_Welvolin.WpfP0.Services.WpfBackend.GcuTryReadVisualMode(out int gcuVM) ? gcuVM : OriginalStyleWindow.ResolveDisplayMode(probe);
                // After the 400 ms wait the probe is read again, because it may have been replaced
                // or cleared during the delay.
                await Task.Delay(400);
                probe = _backendProbe;
                if (probe == null)
                    return;
                int nucModeInterim = L_Welvolin.WpfP0.Services.WpfBackend.GcuTryReadVisualMode(out int gcuVM2) ? gcuVM2 : OriginalStyleWindow.ResolveDisplayMode(probe);
                // If both readings are valid and differ, the firmware has already switched, so
                // only the UI and the OSD are updated.
                if (nucModeInterim >= 0 && modeBeforeKey >= 0 && nucModeInterim != modeBeforeKey)
                {
                    Logger.WriteError($"[perfkey] 档位已被外部切好 {modeBeforeKey} -> {nucModeInterim} ⇒ 只同步界面");
                    SyncEcOnlyExternalMode(probe);
                    OsdService.Show(string.Empty, L_Welvolin.WpfP0.Resources.WpfStrings.OsdPerformance, ModeOsdName(nucModeInterim));
                    RefreshFromBackend();
                    _wideWindow?.RefreshFromOwner();
                    return;
                }
                // The cycle runs 2→0→1→3→2; any other value, including -1 or 5, goes to 0.
                // Example: Silent (2) goes to Balanced (0).
                int nextMode = modeBeforeKey switch
                {
                    2 => 0,
                    0 => 1,
                    1 => 3,
                    3 => 2,
                    _ => 0
                };
                if (!IsEcLocalRoute)
                    Logger.WriteErrorIfChanged("perfkey-ec-fallback", "[perfkey] EC 直写（声明后端 GCU 但未连上）⇒ 本地循环切档");

                // A sub-turbo value is used only when the target is 1 and silent turbo is reported
                // as 1 or sub modes are supported. The value then comes from the remembered
                // choice; otherwise it is null.
                bool? silentSecond = nextMode == 1
                    ? (L_Welvolin.WpfP0.Services.WpfBackend.SilentTurboStateOf(probe.Capabilities) == 1
                       || L_Welvolin.WpfP0.Services.WpfBackend.TurboSubModeSupported()
                        ? ReadRememberedTurboSubMode() : (bool?)null)
                    : null;
                Logger.WriteError($"[perfkey] EC 性能键循环 {modeBeforeKey} -> {nextMode} (silentTurbo={(silentSecond == null ? "记忆/不适用" : silentSecond.Value.ToString())})");
                await SwitchModeAsync(nextMode, silentSecond);
            }
            else if (machineIsNucLike)
            {
                int first = -1;
                bool firstOk = L_Welvolin.WpfP0.Services.WpfBackend.NucReadMode(out first);
                int nucModeAttempt = OriginalStyleWindow.ResolveDisplayMode(probe);
                // When the display mode is unknown, the NUC readback is used if that read
                // succeeded.
                if (nucModeAttempt < 0 && firstOk)
                    nucModeAttempt = first;
                // The NUC cycle is 1→2→0→1; any other value goes to 1.
                int nextMode = (nucModeAttempt switch
                {
                    1 => 2,
                    2 => 0,
                    _ => 1
                });

                await Task.Delay(400);
                probe = _backendProbe;
                if (probe == null)
                    return;
                int secondMode = ResolveDisplayMode(probe);
                // This is true only when both NUC reads succeeded and returned different values.
                bool secondOk = L_Welvolin.WpfP0.Services.WpfBackend.NucReadMode(out int second) && firstOk && second != first;
                bool changed = (secondMode >= 0 && secondMode != nucModeAttempt) || secondOk;
                if (changed)
                {
                    SyncNucExternalMode(probe);
                    // The valid display mode is preferred. Otherwise the raw value is mapped: 2
                    // stays 2, 1 stays 1, and anything else becomes 0.
                    int osd = secondMode >= 0 ? secondMode : (second == 2 ? 2 : second == 1 ? 1 : 0);
                    OsdService.Show(string.Empty, L_Welvolin.WpfP0.Resources.WpfStrings.OsdPerformance, ModeOsdName(osd));
                    RefreshFromBackend();
                    _wideWindow?.RefreshFromOwner();
                    Logger.WriteLine($"[perfkey] NUC 固件已切档 {nucModeAttempt} -> {osd} ⇒ 只同步界面 + OSD");
                }
                else
                {
                    Logger.WriteLine($"[perfkey] 按键后 EC 模式未变（before={nucModeAttempt} next={nextMode}）⇒ 主动切档");
                    // When neither reading changed, the firmware ignored the key, so the mode is
                    // switched actively.
                    await SwitchModeAsync(nextMode, null);
                }
            }
            else
            {
                // Nothing is switched here; the current raw and display modes are only stored as a
                // baseline for later change detection.
                ClearStaleCustomDisplay(probe, "按下性能键");
                _lastObservedGcuRawMode = probe.CurrentMode;
                _lastObservedGcuMode = ResolveDisplayMode(probe);
                Logger.WriteError($"[perfkey] GCU 按键交给 GCU/ModeChanged+轮询观察（当前={_lastObservedGcuMode}）");
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[perfkey] 切档失败：{ex.Message}");
        }
    }

    private async Task ResumeKeyboardLightAfterRecovery()
    {
        if (KeyboardLightSwitch.IsChecked != true)
            return;
        var hw = L_Welvolin.WpfP0.Services.WpfBackend.rgb;
        if (hw is null)
            return;
        int hid = hw.KbHidMode;
        // When the hardware reports no HID mode, it is parsed from the selected item's Tag; for
        // example, "hid:3" gives 3. A result of zero or less aborts.
        if (hid <= 0 && KeyboardEffectCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag && tag.StartsWith("hid:", StringComparison.Ordinal)
            && int.TryParse(tag.AsSpan(4), out int parsed))
            hid = parsed;
        if (hid <= 0)
            return;
        Logger.WriteLine($"[light] 插电恢复：重发 HID 键盘效果 mode={hid}");
        await ApplyHidKeyboardAsync(hid, true);
    }

    private async Task RestoreEcBootModeOnStartupAsync()
    {
        try
        {
            try
            {
                // This is skipped when there is no EC local control or no hardware, or on Obtaza
                // or NUC/UMI machines. Because the return is inside try, the finally still runs.
                if (!EcLocalControl || _backendProbe?.Hw is null
                    || L_Welvolin.WpfP0.Services.WpfBackend.MachineIsObtaza
                    || L_Welvolin.WpfP0.Services.WpfBackend.MachineIsNucUmiFamily)
                    return;

                string? intentId = L_Welvolin.WpfP0.Services.WpfBackend.PerfBootIntentModeId;
                var definition = intentId == null ? null : L_Welvolin.WpfP0.Services.WpfBackend.PerfFindMode(intentId);
                // An unknown or custom boot intent is not restored.
                if (definition is null || definition.IsCustom)
                    return;

                // Silent maps to 2 and Performance to 1; every other kind becomes Balanced 0,
                // since custom modes were already excluded.
                int visual = definition.Kind switch
                {
                    PerfModeKind.Silent => 2,
                    PerfModeKind.Performance => 1,
                    _ => 0
                };

                bool readOk = L_Welvolin.WpfP0.Services.WpfBackend.GcuTryReadVisualMode(out int firmwareMode);
                // The mode is resent only when the read fails or the firmware mode differs.
                if (readOk && firmwareMode == visual)
                {
                    Logger.WriteLine($"[perfmode] EC 直连启动：档位已一致（visual={visual}）⇒ 不重发");
                    return;
                }
                Logger.WriteError($"[perfmode] EC 直连启动：按记忆补发档位 visual={visual}（固件回读={(readOk ? firmwareMode.ToString() : "读不到")}）");
                await SwitchModeAsync(visual, null).ConfigureAwait(true);
                // The 600 ms wait and the readback only feed the log; a remaining mismatch is not
                // retried.
                await Task.Delay(600).ConfigureAwait(true);
                if (L_Welvolin.WpfP0.Services.WpfBackend.GcuTryReadVisualMode(out int afterMode))
                    Logger.WriteError($"[perfmode] EC 直连启动：补发后固件回读={afterMode}{(afterMode == visual ? "（一致）" : "（仍不一致）")}");
            }
            catch (Exception ex)
            {
                // Errors are swallowed so that startup continues and the finally below still runs.
                Logger.WriteLine($"[perfmode] EC 直连启动补发档位失败（已吞掉）：{ex.Message}");
            }
        }
        finally
        {
            // This runs on every path, including early returns and failures.
            await EnforceEcBatteryModeLockAsync("EC 直连启动");
        }
    }
}
