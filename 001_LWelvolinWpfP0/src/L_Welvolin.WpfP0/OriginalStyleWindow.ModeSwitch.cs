/*
 * Handles three user actions on the window: a screen-light hint shown before the user leaves to
 * change display settings, switching integrated-GPU power saving, and switching performance mode.
 * The iGPU switch picks an ACPI route or a direct service write, asks before closing processes
 * that are using the discrete GPU, then tries a forced write and finally restores the previous
 * value if both writes fail. The mode switch stores an optimistic pending mode and shows the OSD
 * first, then sends the request to one of several hardware-specific writers. The fields
 * _igpuSavingBusy, _pendingMode and _modeRequestId coordinate overlapping async calls so only the
 * newest mode request updates UI state.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using L_Welvolin.WpfP0.Services;
using L_Welvolin.WpfP0.Resources;
using CalleVel.Gpu;
using CalleVel.Gpu.NVidia;
using CalleVel.Hardware;
using CalleVel.Mode;

namespace L_Welvolin.WpfP0;

/// <summary>还原原版皮肤的窗口壳 + 状态演示条。</summary>
public partial class OriginalStyleWindow : Window, IComponentConnector
{
    // ================================================================== //
    private async Task ShowScreenLightHintAsync(string topic)
    {
        // The hint applies only while the lighting mode is the MCU RGB state; in every other
        // lighting mode the method returns without prompting.
        if (!L_Welvolin.WpfP0.Services.WpfBackend.IsMcuRgbState(OsdService.LightingMode))
            return;
        string id = "display_color_switch_back_hint";
        bool go;
        // When the tip is due, the method waits for the user's answer and records the tip only if
        // they continue, so a declined tip is offered again next time. When no tip is due, go is
        // true and the message box appears directly.
        if (AppStore.ShouldShowToolTip(id, out var rec))
        {
            rec!.Show();
            go = await rec.WaitAsync();
            if (go) AppStore.RecordTip(id);
        }
        else
            go = true;
        if (!go) return;
        MessageBox.Show(
            $"{WpfStrings.ScreenLightBanner}\n"
          + WpfStrings.ScreenLightGoFirst(topic) + "\n"
          + WpfStrings.ScreenLightAfterYouReturn,
            WpfStrings.ScreenLightHintTitle,
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ================================================================== //
    /// <summary>核显省电切换：可用时走 ACPI 路径，否则写 GPU 直连并回读确认。</summary>
    private async Task SwitchGpuDirectIgpuSavingAsync(string mode)
    {
        // Re-entrancy guard: a call made while a switch is still running returns at once rather
        // than queueing.
        if (_igpuSavingBusy) return;
        var service = _backendProbe?.Service;
        var hw = _backendProbe?.Hw;
        // The mode comes from the probe's current value, then from the hardware's, and is -1 when
        // neither exists; only mode 1 passes the check below.
        int gpuMode = _backendProbe?.CurrentGpuMode ?? hw?.GpuMode ?? -1;
        if (gpuMode != 1)
        {
            StatusText.Text = WpfStrings.L("核显省电仅混合模式可用", "iGPU saving is only available in hybrid mode");
            return;
        }
        // The ACPI route is taken when hardware is known, local silence is available and the
        // direct Gen50 route is unusable. For example, a Gen50 machine with a service and EC mode
        // inactive goes down the direct path even when the ACPI route exists.
        if (hw != null
            && !(service != null && (!IsEcModeActive || hw.IsGcuConnected)
                 && WpfBackend.DgpuGeneration == DgpuGenerationKind.Gen50)
            && WpfBackend.IgpuLocalSilenceAvailable)
        {
            await SwitchAcpiIgpuSavingAsync(mode);
            return;
        }
        if (service == null || hw == null
            || !WpfBackend.MachineConnected
            || !WpfBackend.SupportsGpuHotSwap)
        {
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_31;
            return;
        }
        // Maps ON to 0, OFF to 1 and AUTO to 3. Any other string gives -1 and returns before any
        // state changes.
        int target = mode switch { "ON" => 0, "OFF" => 1, "AUTO" => 3, _ => -1 };
        if (target < 0) return;
        // If the stored code already equals the target, nothing is written; the UI is only
        // redrawn.
        if (WpfBackend.IgpuOnlySaveMode == target)
        {
            VisualiseIgpuSaving();                 // 已是目标：纠正文案即可
            return;
        }
        // The busy flag is set before the first await, and the finally block clears it on every
        // exit path, including the early return after a declined prompt.
        _igpuSavingBusy = true;
        VisualiseIgpuSaving();
        // The value is captured before any write so a complete failure can restore it.
        int rollback = WpfBackend.IgpuOnlySaveMode;
        bool confirmForce = false;
        try
        {
            // 占用检查：有可关闭的独显进程时先征得确认
            if (NvidiaGpuControl.TryGetActiveDgpuApplications(out var apps))
            {
                // Processes are filtered against this process id and session id, and the prompt
                // appears only when the filtered list is non-empty.
                var safeApps = DgpuApplicationSafety.FilterClosable(apps, Environment.ProcessId, Process.GetCurrentProcess().SessionId);
                if (safeApps.Count > 0)
                {
                    string plist = string.Join("\n", safeApps.Select(app => app.ProcessName));
                    if (System.Windows.MessageBox.Show(
                            WpfStrings.IgpuOccupiedPrefix + plist + WpfStrings.IgpuConfirmContinueSuffix,
                            WpfStrings.OriginalStyleWindow_Text_14, MessageBoxButton.YesNo,
                            MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_32;
                        return;
                    }
                    // Records that the user already agreed, so the forced attempt below receives
                    // this consent.
                    confirmForce = true;
                }
            }
            // A read-back always follows the write, whatever its result, so the preview text
            // reflects the hardware before it is appended to the status.
            bool directOk = await service.SetIGpuOnlySaveMode(mode);
            await service.RecheckIgpuOnlySaveModeAsync();
            VisualiseIgpuSaving();
            if (directOk)
            {
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_33 + IgpuSavingPreviewStatus.Text;
                return;
            }
            // The forced attempt runs only when the direct write reports failure.
            if (await TryForceIgpuSavingAsync(mode, confirmForce))
            {
                await service.RecheckIgpuOnlySaveModeAsync();
                VisualiseIgpuSaving();
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_34;
                return;
            }
            // -1 means the earlier value was unknown, so nothing is restored. Otherwise the code
            // maps back to a string, for example 3 becomes AUTO, and unknown codes become OFF.
            if (rollback != -1)
            {
                string rb = rollback switch { 0 => "ON", 1 => "OFF", 3 => "AUTO", _ => "OFF" };
                await service.SetIGpuOnlySaveMode(rb);
                await service.RecheckIgpuOnlySaveModeAsync();
                VisualiseIgpuSaving();
            }
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_35;
        }
        catch (Exception e)
        {
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_36 + e.Message;
            VisualiseIgpuSaving();                 // 回读一次，防 UI 停在空白
        }
        finally
        {
            _igpuSavingBusy = false;
            // Runs again after the busy flag is cleared so the UI leaves its busy state.
            VisualiseIgpuSaving();
        }
    }

    // ================================================================== //
    /// <summary>主性能模式切换入口。</summary>
    private async Task SwitchModeAsync(int mode, bool? silentTurbo = null)
    {
        // Each call captures its own id; a newer call increments the counter, which makes the
        // older call stale at its later checks.
        int myId = ++_modeRequestId;
        _pendingMode = mode;                 // 乐观预览：手势预览与写入成败解耦
        _pendingModeTick = Environment.TickCount64;
        _modeSwitchInFlight = true;
        // The range test depends on the PerfMode constants placing Turbo between Balanced and
        // Silent. Turbo maps to TurboSilent only when silentTurbo is true; null or false gives
        // TurboHigh.
        if (mode is >= PerfMode.Balanced and <= PerfMode.Silent)
        {
            CalleVel.Mode.PerfModeKind intentKind = mode switch
            {
                PerfMode.Turbo => (silentTurbo == true) ? CalleVel.Mode.PerfModeKind.TurboSilent
                                                        : CalleVel.Mode.PerfModeKind.TurboHigh,
                PerfMode.Silent => CalleVel.Mode.PerfModeKind.Silent,
                _ => CalleVel.Mode.PerfModeKind.Balanced,
            };
            PerfModeService.Instance?.RememberIntent(
                PerfModeDefinition.BuiltInId(intentKind));
        }
        // The high-energy label and sub-mode write apply when the capability state is 1, or when
        // EC mode is active on a Gen50 GPU.
        bool highEnergyApplies =
            WpfBackend.SilentTurboStateOf(_backendProbe?.Capabilities) == 1
            || (IsEcModeActive && WpfBackend.DgpuGeneration == DgpuGenerationKind.Gen50);
        // For Turbo, true gives the silent label, false with high energy gives the high-energy
        // label, and null gives plain Turbo.
        string osdValueText = mode switch
        {
            PerfMode.Silent   => WpfStrings.ModeSilent,
            PerfMode.Turbo    => silentTurbo == true
                ? WpfStrings.SilentTurbo
                : (silentTurbo == false && highEnergyApplies
                    ? WpfStrings.TurboHighEnergy
                    : WpfStrings.ModeTurbo),
            PerfMode.Balanced => WpfStrings.ModeBalanced,
            PerfMode.NucExtremeTurbo => WpfStrings.NucExtremeTurbo,
            _                 => WpfStrings.ModeCustom
        };
        // Leaving the custom mode stops the active fan control and restores fan state on these
        // machine types before the write.
        if (mode is not PerfMode.Custom && WpfBackend.MachineIsWujieSmuApu)
            WpfBackend.StopWujieFanActive("切换到非自定义档");
        if (mode is not PerfMode.Custom)
        {
            var restoreHw = WpfBackend.Hw;
            if (restoreHw != null && restoreHw.UsesObtaza)
                WpfBackend.RestoreObtazaFanOnExit();
        }
        // The OSD appears before any hardware write, so it shows even when the write later fails.
        OsdService.Show(string.Empty, WpfStrings.OsdPerformance, osdValueText);
        _lastSwitchModeOsdTick = Environment.TickCount64;
        _backendProbe?.MarkUserModeSwitch();
        try
        {
            bool nucMode = IsNucLike();
            // Writers are tried in this order: the Xingyao path for non-custom modes, the NUC
            // path, a no-write success for custom mode on SMU machines, then EC handoff or the
            // generic dashboard command.
            bool xingyaoApply = mode != PerfMode.Custom && XingyaoPerfApplicable();
            int result;
            if (xingyaoApply)
            {
                bool xOk = WpfBackend.XingyaoApplyVisualMode(mode, out var xDetail);
                Logger.WriteError($"[xingyao-mode] {(xOk ? "OK" : "FAIL")}：{xDetail}");
                if (!xOk) StatusText.Text = $"[星耀] {xDetail}";
                result = xOk ? WpfBackend.ModeResultOk : WpfBackend.ModeResultFailed;
            }
            else if (nucMode)
            {
                int nucFrom = ResolveDisplayMode(_backendProbe);
                bool nucOk = WpfBackend.NucApplyMode(mode, out var detail);
                // After a successful NUC write, a differing read-back replaces both mode and the
                // preview, so all later steps use the read-back value. NucExtremeTurbo skips this
                // check.
                if (mode != PerfMode.NucExtremeTurbo && nucOk
                    && WpfBackend.NucReadMode(out int nucBack) && nucBack != mode)
                {
                    Logger.WriteLine($"[nuc-mode] 回读模式={nucBack} 与请求={mode} 不一致，按回读为准");
                    mode = nucBack;
                    _pendingMode = nucBack;
                }
                // nucFrom is read before the write, so the fans are restored to default only when
                // the mode really moves out of Custom.
                if (nucFrom == PerfMode.Custom && mode != PerfMode.Custom)
                {
                    bool r = WpfBackend.NucFanRestoreDefault(out var rdetail);
                    detail += $" 退出自定义风扇恢复={r} {rdetail}";
                }
                Logger.WriteLine($"[nuc-mode] 直写 EC {(nucOk ? "OK" : "FAIL")}：{detail}");
                result = nucOk ? WpfBackend.ModeResultOk : WpfBackend.ModeResultFailed;
            }
            else if (mode == PerfMode.Custom
                && (WpfBackend.MachineIsWujieSmuApu || WpfBackend.MachineIsSmuCustomApu))
            {
                Logger.WriteError("[gcu-ec] 自定义档：SMU 机型 ⇒ 跳过 EC 门控/档位写入（仅本地 SMU 参数）");
                result = WpfBackend.ModeResultOk;
            }
            else
            {
                // When EC handoff does not apply, or ApplyEcLocalModeAsync returns false, the
                // generic command is used instead.
                bool ecHandoff = EcLocalControl
                    && _backendProbe?.Hw != null
                    && !WpfBackend.MachineIsObtaza
                    && !WpfBackend.MachineIsNucUmiFamily;
                if (ecHandoff
                    && await ApplyEcLocalModeAsync(mode))
                {
                    Logger.WriteError($"[gcu-ec] EC 通道接管模式 {mode}：{_ecLocalModeDetail}");
                    result = WpfBackend.ModeResultOk;
                }
                else
                    result = (int)await DashboardCommands.SetPerformanceModeResultAsync(mode);
            }
            // 过时请求的回读、气泡与刷新一律丢弃
            if (myId != _modeRequestId) return;
            // A superseded result withdraws the preview without touching status text.
            if (result == WpfBackend.ModeResultSuperseded)
            {
                _pendingMode = -1;
                return;
            }
            bool okPerf = result == WpfBackend.ModeResultOk;
            bool genericPath = !nucMode && !xingyaoApply;
            // Silent Turbo on a machine without high energy counts as a failure even though the
            // mode write itself succeeded.
            if (genericPath && okPerf && mode == PerfMode.Turbo && silentTurbo == true && !highEnergyApplies)
            {
                okPerf = false;
            }
            else if (genericPath && okPerf && mode == PerfMode.Turbo && silentTurbo.HasValue && highEnergyApplies)
            {
                if (EcLocalControl)
                {
                    okPerf = WpfBackend.GcuTrySetSilentTurbo(silentTurbo.Value, out var silentDetail);
                    Logger.WriteErrorIfChanged("silent-turbo-ec-path",
                        $"[silent-turbo] EC 本地路 · WMI ULong 可用={WpfBackend.TurboSubModeSupported()} · 只写 1832 bit0");
                    if (!okPerf)
                        Logger.WriteError($"[gcu-ec] 静音狂暴写入失败：{silentDetail}");
                }
                else
                    okPerf = _backendProbe?.Service != null
                        && await _backendProbe.Service.SwitchTurboSubMode(silentTurbo.Value);
                if (okPerf)
                {
                    CalleVel.AppConfig.Set("turbo_submode_silent", silentTurbo.Value ? 1 : 0);
                    CalleVel.AppConfig.Flush();
                }
            }
            BackendStatus.Text = okPerf ? WpfStrings.OriginalStyleWindow_xaml_Text_8 : WpfStrings.PerfModeFailed;
            if (okPerf) Pl4UnitAutoApply.ApplyIfNeeded("切换模式");
            if (!okPerf)
            {
                if (!nucMode)
                {
                    // On failure outside NUC, the actual mode is read back and logged, and the
                    // preview is then dropped so the real mode shows.
                    int actual = await _backendProbe.RefreshCurrentModeAsync();
                    if (actual >= 0)
                        Logger.WriteLine($"[perfmode] 切档失败，回读实际档={actual}");
                }
                _pendingMode = -1;   // 失败 ⇒ 预览收回，显示实际模式
            }
            if (okPerf)
            {
                // Only the three built-in modes produce a kind; Custom and NucExtremeTurbo skip
                // the PerfModeService notification.
                PerfModeKind? uiKind = mode switch
                {
                    PerfMode.Turbo    => silentTurbo == true ? CalleVel.Mode.PerfModeKind.TurboSilent : CalleVel.Mode.PerfModeKind.TurboHigh,
                    PerfMode.Silent   => CalleVel.Mode.PerfModeKind.Silent,
                    PerfMode.Balanced => CalleVel.Mode.PerfModeKind.Balanced,
                    _                 => null,
                };
                if (uiKind != null)
                {
                    string switchedId = PerfModeDefinition.BuiltInId(uiKind.Value);
                    PerfModeService.Instance?.NotifyExternalSwitch(switchedId);
                    PerfModeService.Instance?.RememberIntent(switchedId);
                    PerfModeService.Instance?.ApplyWindowsPowerOverlayForActiveMode();
                }
                if (mode is >= PerfMode.Balanced and <= PerfMode.Silent)
                    PerfModeService.Instance?.ApplyWindowsPowerOverlayForUiMode(mode, silentTurbo == true);
                if (!nucMode)
                    SyncGpuDbForMode(mode, "WPF 切档");
                if (okPerf)
                {
                    bool ecOrGcuRoute = IsEcModeActive || WpfBackend.MachineGcuConnected;
                    // With an overclock intent on an EC or GCU route, Turbo re-applies the
                    // overclock. Other non-custom modes clear the enabled flag and turn the
                    // overclock off, while the intent is kept. Custom leaves it unchanged.
                    if (ecOrGcuRoute && WpfBackend.GpuOverclockIntentOn)
                    {
                        if (mode == PerfMode.Turbo)
                            await ApplyGpuOverclockSettingAsync(true);
                        else if (mode != PerfMode.Custom)
                        {
                            WpfBackend.GpuOverclockEnabled = false;
                            bool clearOk = await _backendProbe.ApplyGpuOverclockAsync(false, false);
                            Logger.WriteError($"[gpu-oc] 非狂暴档关闭显卡超频（记忆保留）⇒ {clearOk}");
                        }
                    }
                }
                SyncCustomWindowMode(mode);
                RefreshWideCustomEditor();
            }
        }
        finally
        {
            // Only the newest request clears the in-flight flag and refreshes the UI; a stale
            // request that finishes later leaves that work to the newer one.
            if (myId == _modeRequestId)
            {
                _modeSwitchInFlight = false;
                RefreshPerfConfigSelections();
                RefreshFromBackend();
                _wideWindow?.RefreshFromOwner();
            }
        }
    }
}
