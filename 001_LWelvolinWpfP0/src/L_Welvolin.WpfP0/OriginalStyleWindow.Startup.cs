/*
 * Runs the window's startup work once a backend has been chosen, plus the small UI helpers that
 * work keeps up to date. RestorePerfModeOnStartupAsync is guarded to run once per window. It
 * awaits, in a fixed order, the GCU-or-EC question, the 30-series profile cleanup, the mode
 * replays and the GPU overclock restore. It then posts RefreshFromBackend to the dispatcher. When
 * GCU is unavailable, TryStartExperimentalOfflineBackend builds an offline hardware object, shares
 * it through _backendProbe, _services and CalleVel.Program.hw, updates the status text and timers,
 * and starts those restores. The remaining methods restyle the mode, refresh-rate, GPU-mode and
 * iGPU-saving segment buttons, using AppConfig keys both as settings and as one-shot flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Automation;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using System.IO.Compression;
using CalleVel;
using CalleVel.Display;
using CalleVel.Gpu;
using CalleVel.Mode;
using CalleVel.Hardware;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

public partial class OriginalStyleWindow : Window
{
    /// <summary>
    /// 启动时如果没有安装 GCU 服务，询问用户导入 GCU 还是改用 EC 直控；askOnce 时只问一次。
    /// </summary>
    internal async Task AskGcuOrEcOnStartupAsync(bool askOnce)
    {
        // Every failure here, including in the dialog or the import, is logged and swallowed so
        // the startup restore sequence that awaits this method keeps going.
        try
        {
            // With askOnce the persisted flag suppresses the question after the first answer;
            // without askOnce only the hardware and service checks below decide.
            if (askOnce && CalleVel.AppConfig.Get("gcu_startup_choice_v1", 0) == 1)
                return;
            // Prefers the probed hardware object and falls back to WpfBackend.HwOrProgram when no
            // probe exists yet.
            var hw = _backendProbe?.Hw ?? WpfBackend.HwOrProgram;
            if (hw == null || hw.ActiveBackend == WelvolinBackendKind.Obtaza || hw.ActiveBackend == WelvolinBackendKind.LegacyMifs || hw.SmuCustomApu || hw.IsNucUmiFamily)
                return;
            if (WelvolinHw.IsGcuServiceInstalled)
                return;

            // The flag is set before the dialog opens, so it is already true if showing the dialog
            // throws.
            _gcuChoiceAskedThisRun = true;
            // The owner wrapper lets the WinForms message box parent to this WPF window; the using
            // declaration keeps it alive until the method ends, including across the awaited
            // import.
            using var owner = new GcuOwnerWindow(this);
            var choice = Forms.MessageBox.Show(
                owner,
                CalleVel.Properties.Strings.GcuImportAsk,
                CalleVel.Properties.Strings.GcuImportTitle,
                Forms.MessageBoxButtons.YesNo,
                Forms.MessageBoxIcon.Question);

            // The answer is persisted and flushed at once, whether it is Yes or No, so a failure
            // during the import below does not bring the question back next start.
            if (askOnce) { CalleVel.AppConfig.Set("gcu_startup_choice_v1", 1); CalleVel.AppConfig.Flush(); }

            if (choice == Forms.DialogResult.Yes)
            {
                // Yes leads only to the import offer and returns early, so EC mode is entered only
                // on No.
                await CalleVel.GcuPackageImport.OfferAsync(owner, false);
                return;
            }

            // 用户选 No ⇒ 改用 EC 直控。
            GcuEcMode.AutoEnterEcModeWhenGcuMissing("用户选择改用 EC 直控");
            Logger.WriteLine("[gcu-svc] 询问结果：用户选择改用 EC 直控（gcu_ec_direct=1）");
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[gcu-svc] 询问导入 GCU / 改用 EC 失败：" + ex.Message);
        }
    }

    /// <summary>30 系（Intel NUC + 1030NX）：内置档被改写成固件槽时恢复内置默认并清空固件槽，只做一次。</summary>
    private void Normalize30BuiltInProfiles()
    {
          try
          {
            var hw = _backendProbe?.Hw;
            // Runs only on an Intel NUC with a Gen30 dGPU and with a probed hardware object.
            if (hw is null || !WpfBackend.MachineIsIntelNuc || WpfBackend.DgpuGeneration != DgpuGenerationKind.Gen30) return;
            if (CalleVel.AppConfig.Get("perf_30_builtin_reset_v1", 0) == 1) return;
            // Only the three built-in ids are checked; custom profiles are left alone.
            foreach (var id in new[]{ "silent", "balanced", "turbo" })
                if (ModeSettings.Load(id).NeedsFirmwareSlot)
                {
                    ModeSettings.Reset(id);
                    Logger.WriteLine("[perfmode] 30 系内置档被配置编辑器改写成固件槽：恢复内置默认 " + id);
                }
              // Saved firmware slots are cleared whenever this point is reached, even when no
              // built-in profile needed a reset.
              ModeSettings.SaveSlots(Array.Empty<FirmwareSlotState>());
              // The one-shot flag is written only after the resets and slot clear succeed, so an
              // exception earlier leaves it unset and the cleanup retries next start.
              CalleVel.AppConfig.Set("perf_30_builtin_reset_v1", 1);
              CalleVel.AppConfig.Flush();
          }
          catch (Exception clobber) { Logger.WriteLine("[perfmode] 30 内置档清理失败：" + clobber.Message); }
    }

      /// <summary>性能键监听：NUC 类机型、已连接 GCU 的机型或 EC 本地控制时启动。OSD 总开关读 lm_osd_enabled。</summary>
      private void EnsurePerformanceKeyService()
      {
          // Idempotent: a second call keeps the existing service and its subscriptions.
          if (_performanceKey != null) return;
          // Without probed hardware it returns without creating anything, so a later call can
          // still start the service.
          if (_backendProbe?.Hw == null) return;
          {
              var hw = _backendProbe.Hw;
              // Runs for NUC-like machines, for GCU-connected machines not on Obtaza or the NucUmi
              // family, or whenever EC local control is on.
              bool run = IsNucLike() || (hw.IsGcuConnected && !hw.UsesObtaza && !hw.IsNucUmiFamily) || EcLocalControl;
              if (!run) return;
          }
          _performanceKey = new L_Welvolin.WpfP0.Services.PerformanceKeyService();
          // Both events are marshalled with BeginInvoke so their handlers run on the window's
          // dispatcher thread. They are subscribed before Start, so nothing Start raises is
          // missed.
          _performanceKey.Pressed += () => Dispatcher.BeginInvoke(new Action(OnPerformanceKeyPressed));
          _performanceKey.AcpiCode += code => Dispatcher.BeginInvoke(new Action(() => OnAcpiBrightnessCode(code)));
          _performanceKey.Start();
          Logger.WriteLine("[perfkey] OSD 总开关 lm_osd_enabled=" + AppConfig.Get("lm_osd_enabled", 1) + "（0=LM 所有 OSD 不弹，快捷磁贴「OSD提示」可改回）");
      }

    /// <summary>GCU 不可用时启动 EC-only 本地后台；成功返回 true。</summary>
    private bool TryStartExperimentalOfflineBackend(string reason)
    {
        try
        {
            // EC is marked active before the offline hardware object is created.
            WpfBackend.EcMarkActive();
            // EC 直控模式记录路由声明
            try { Logger.WriteError("[gcu-ec] 路由声明（EC-only 只读）：" + WpfBackend.EcRouteDeclaration()); }
            catch (Exception ledgerEx) { Logger.WriteLine("[gcu-ec] 路由声明读取失败（已忽略）：" + ledgerEx.Message); }
            // 后台刷新本地灯光状态。
            _ = Task.Run(() => _services?.Lighting.RefreshLocalLightEvidence());
            // The same offline object goes into the probe, the services and CalleVel.Program.hw,
            // so every path reads one hardware instance.
            var offlineHw = WpfBackend.CreateOfflineHw();
            var probe = new BackendProbe(offlineHw, null);
            _backendProbe = probe;
            _backendRoute = BackendRoute.Ec;
            _services = new AppServices(probe);
            CalleVel.Program.hw = offlineHw;
            try
            {
                // Attach failures are ignored; the window continues with the offline object
                // already assigned.
                WpfBackend.AttachOfflineHw(offlineHw);
            }
            catch { }

            // Driver availability picks both texts and the status colour, green when ready and
            // amber when not.
            bool acpiReady = WpfBackend.AcpiDriverAvailable;
            BackendLine.Text = acpiReady
                ? WpfStrings.BackendNonGcuReady + " · " + WpfStrings.L("EC 本地模式（GCU 未连接）", "EC local mode (GCU unavailable)")
                : WpfStrings.BackendNonGcuNotReady + " · " + WpfStrings.L("EC 通道不可用（ACPIDriver 未安装）", "EC channel unavailable (ACPIDriver missing)");
            if (!acpiReady)
                Logger.WriteError("[gcu-ec] 注意：ACPIDriver 设备打不开 ⇒ EC-only 模式下 EC 读写会全部失败；安装目录已带驱动，见 [acpi-drv] 日志。");

            // EC-only 下需显式启用本地传感器采样。
            try
            {
                HardwareControl.EnableLocalMonitoring();
                Logger.WriteError("[gcu-ec] EC-only 本地传感器采样已启用");
            }
            catch (Exception monitoringEx)
            {
                Logger.WriteError("[gcu-ec] EC-only 本地传感器采样启用失败：" + monitoringEx.GetType().Name + " " + monitoringEx.Message);
            }

            // Keyboard readiness is ensured before capabilities are applied, and the keyboard
            // switch is synced after that.
            EnsureEcKeyboardReady();
            ApplyCapabilities();
            SyncEcKeyboardSwitch();
            SetBackendStatus(acpiReady
                ? WpfStrings.BackendNonGcuReady
                : WpfStrings.BackendNonGcuNotReady,
                acpiReady ? "#4ADE80" : "#F59E0B",
                acpiReady
                    ? WpfStrings.L("EC 本地模式已就绪（无需 GCU）", "EC local mode ready (GCU not required)")
                    : WpfStrings.L("EC 通道不可用：ACPIDriver 未安装或未加载；安装目录已带驱动，程序会尝试自动安装", "EC channel unavailable: ACPIDriver missing; the app will retry installation"));

            BackendReady?.Invoke();
            // Makes sure the perf-mode service exists before the restore, because
            // RestorePerfModeOnStartupAsync skips its mode replays when Instance is null.
            try { if (PerfModeService.Instance == null) WpfBackend.EnsurePerfModeService(); } catch { }
            _ = RestorePerfModeOnStartupAsync();
            // Not awaited; RestorePerfModeOnStartupAsync also calls this at its end, so the
            // overclock restore runs again after the mode replays.
            _ = RestoreGpuOverclockOnStartupAsync();
            // Stops startup retries and switches to the regular backend polling timer.
            _backendRetryTimer.Stop();
            _backendTimer.Start();

            Logger.WriteError("[gcu-ec] GCU 不可用 ⇒ 启动 EC-only 首页（来源=" + WpfBackend.EcModeReason + "）");
            // 启用热键上报。
            try { Logger.WriteLine("[hotkey] EC-only 启动 ⇒ 按键上报=" + WpfBackend.GcuTryEnableHotkeyNotify()); } catch { }
            KeyboardKeyProbe.Start();
            // Only a warning is logged; nothing is stopped when the GCU service process is found.
            if (WpfBackend.GcuServiceProcessRunning()) // GCU 服务进程仍在跑 ⇒ 提示抢 EC 的风险
                Logger.WriteError("[gcu-ec] 注意：GCU 服务进程仍在运行（GCUService/GCUBridge）⇒ 性能键/EC 寄存器可能与本程序抢；建议启用隔离");
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteError("[gcu-ec] EC-only 首页启动失败：" + ex.GetType().Name + " " + ex.Message);
            return false;
        }
    }

    private async Task RestoreGpuOverclockOnStartupAsync()
    {
        try
        {
            var probe = _backendProbe;
            var hw = probe?.Hw;
            // Needs a probe with hardware and either a GCU connection or EC mode, and is skipped
            // on Obtaza and the NucUmi family.
            if (probe is null || hw is null || (!WpfBackend.MachineGcuConnected && !IsEcModeActive) || WpfBackend.MachineIsObtaza || WpfBackend.MachineIsNucUmiFamily)
                return;
            // 自定义档开着 GPU 超频 ⇒ 按档位里的值恢复；否则回放上次的超频。
            var activeProfile = ModeSettings.ActiveModeId ?? "";
            // Any active profile id starting with "custom", in any letter case, counts as a custom
            // profile.
            if (activeProfile.StartsWith("custom", StringComparison.OrdinalIgnoreCase))
            {
                var s = ModeSettings.Load(activeProfile);
                // Uses the profile's values only when overclock is explicitly true and at least
                // one offset is stored; otherwise it falls through to the replay below.
                if (s.GpuOverclockOn == true && (s.GpuCoreOffset != null || s.GpuMemoryOffset != null))
                {
                        // A missing offset takes its default: with a stored core of 150 and no
                        // memory value, core=150 and mem=500 are applied.
                        int core = s.GpuCoreOffset ?? 105, mem = s.GpuMemoryOffset ?? 500;
                        // 当前已一致 ⇒ 不再重复写
                        if (probe.IsGpuOcAlreadyApplied(core, mem))
                        {
                            Logger.WriteError("[gpu-oc] 启动恢复自定义档超频：当前已一致（core=" + core + " mem=" + mem + "）⇒ 跳过");
                            return;
                        }
                        bool okCustom = await probe.ApplyGpuOverclockValuesAsync(true, core, mem).ConfigureAwait(true);
                        Logger.WriteError("[gpu-oc] 启动恢复自定义档超频 core=" + core + " mem=" + mem + " ⇒ " + okCustom);
                        return;
                }
            }
            // Non-custom profiles, and custom profiles without explicit overclock values, replay
            // the last applied overclock instead.
            await probe.ReplayGpuOcOnStartupAsync().ConfigureAwait(true);
        }
        catch (Exception ex) { Logger.WriteLine("[gpu-oc] 启动恢复失败：" + ex.Message); }
    }

    /// <summary>EC 本地控制启动时：关机前是自定义档而固件当前不在自定义档 ⇒ 切回自定义。</summary>
    private async Task RestoreEcLocalCustomOnStartupAsync()
    {
        // Runs only under EC local control.
        if (!EcLocalControl) return;
        try
        {
            var last = ModeSettings.ActiveModeId;
            if (last == null || !last.StartsWith("custom", StringComparison.OrdinalIgnoreCase))
            {
                Logger.WriteLine("[perfmode] EC 直连启动：关机前档位=" + (last ?? "(无记忆)") + "（非自定义）⇒ 不切档");
                return;
            }
            // Nothing happens when the firmware mode can't be read or already equals 3, the value
            // this method passes to SwitchModeAsync to return to custom.
            if (!WpfBackend.GcuTryReadVisualMode(out int cur) || cur == 3)
                return;
            Logger.WriteError("[perfmode] EC 直连启动：固件当前档=" + cur + " · 软件记忆=" + last + " ⇒ 按记忆切回自定义");
            await SwitchModeAsync(3).ConfigureAwait(true);
            Logger.WriteError("[perfmode] EC 直连启动：已按记忆切回自定义");
        }
        catch (Exception ex) { Logger.WriteLine("[perfmode] EC 直连启动切回自定义失败（已吞掉）：" + ex.Message); }
    }

    private async Task RestorePerfModeOnStartupAsync()
    {
        // The flag is set synchronously before the first await, so any later call returns here and
        // the sequence runs once per window.
        if (_perfRestoreStarted) return;
        _perfRestoreStarted = true;
        try
        {
            if (PerfModeService.Instance == null)
            {
                try { WpfBackend.EnsurePerfModeService(); } catch { }
            }
            // When the service still doesn't exist, all mode replays are skipped but the iGPU
            // recovery, overclock restore and state log below still run.
            if (PerfModeService.Instance is { } perf)
            {
                // Each step is awaited in turn, so the GCU-or-EC question is answered before the
                // profile cleanup and the mode replays that follow.
                await AskGcuOrEcOnStartupAsync(true);
                Normalize30BuiltInProfiles();
                ModeSettings.StripBuiltInSlotFieldsOnce();
                await RestoreEcLocalCustomOnStartupAsync();
                await perf.ReplayBootIntentOnStartupAsync();
                await RestoreEcBootModeOnStartupAsync();
                await perf.ReconcileForStartupAsync();
                await perf.ReplayLocalProfileOnStartupAsync();
                try { perf.ApplyApuAntiDegradeOnStartup(); } catch { }
            }
            if (WpfBackend.IgpuRecoverForcedSilenceOnStartup(out var igpuDetail))
                Logger.WriteError("[acpi-igpu] " + igpuDetail);
            // 最后再恢复一次 GPU 超频
            await RestoreGpuOverclockOnStartupAsync();
            // 恢复完成后记录当前状态
            WpfBackend.GcuLogCurrentState("启动");
        }
        catch { }
        finally
        {
            // Posted in finally, so the UI refreshes from the backend even after a swallowed
            // failure.
            Dispatcher.BeginInvoke(new Action(RefreshFromBackend));
        }
    }

    private void ApplyModeSegmentDensity()
    {
        // Only visible toggle buttons count, because hidden modes take no width.
        int visible = 0;
        foreach (var child in ModeGrid.Children)
            if (child is ToggleButton b && b.Visibility == Visibility.Visible) visible++;
        // Worked cases: five or more visible segments with the silent-turbo button shown gives
        // that button and Turbo 4px padding at size 12, and the rest 5px at 13. Dense without it
        // gives 6px at 14. Fewer than five gives 10px at 14.
        bool dense = visible >= 5;
        bool rescued = SilentTurboModeButton != null && SilentTurboModeButton.Visibility == Visibility.Visible;

        // padding/字号改动要从真实宽度重测（UseContentWidths 的格子宽不会自己重量）
        if (ModeGrid.UseContentWidths)
        {
            ModeGrid.UseContentWidths = false;
            ModeGrid.InvalidateMeasure();
        }
        foreach (var child in ModeGrid.Children)
        {
            if (child is not ToggleButton seg) continue;
            bool rescuedSeg = dense && rescued && (seg == SilentTurboModeButton || seg == TurboModeButton);
            seg.Padding = rescuedSeg ? new Thickness(4, 8, 4, 8)
                                     : dense ? new Thickness(rescued ? 5 : 6, 8, rescued ? 5 : 6, 8)
                                             : new Thickness(10, 8, 10, 8);
            seg.FontSize = rescuedSeg ? 12
                                      : (rescued && dense ? 13 : 14);
        }
        ModeGrid.Margin = dense ? new Thickness(0, 2, 0, 0) : new Thickness(0, 2, 0, 0);
    }

    /// <summary>档位分段：给选中的格上高亮描边；没有选中的格时清掉全部描边。</summary>
    private void RefreshModeHighlights()
    {
        foreach (var child in ModeGrid.Children)
        {
            if (child is not ToggleButton seg) continue;
            // The first checked segment gets the border and ends the loop; the borders are cleared
            // only when none is checked.
            if (seg.IsChecked == true) { UpdateModeBorders(seg); return; }
        }
        ClearSegmentBorders(ModeGrid);
    }

    /// <summary>
    /// 性能键离电锁：EC 模式下离电，且设置未允许离电使用狂暴/自定义模式（Config: perf_allow_on_battery）时生效。
    /// </summary>
    private bool PerfBatteryLockActive
    {
        get
        {
            // Locked only when the setting is off, EC mode is active and AC power is not online;
            // any exception counts as unlocked.
            try { return !AppConfig.Is("perf_allow_on_battery") && IsEcModeActive && !PowerLineOnlineNow; }
            catch { return false; }
        }
    }

    // 当前一瞬的离电事实：不用「电池是否耗尽放电」，而是看交流电源线是否在线
    private static bool PowerLineOnlineNow
    {
        get
        {
            // Offline and Unknown both count as not online; an exception counts as online, which
            // keeps the battery lock off.
            try { return Forms.SystemInformation.PowerStatus.PowerLineStatus == Forms.PowerLineStatus.Online; }
            catch { return true; }
        }
    }

    private void ApplyPerfBatteryLock()
    {
        bool locked = PerfBatteryLockActive;
        ApplyModeButtonLock(TurboModeButton, locked);
        // Only the custom button gets a tooltip back when unlocked; the others return to no
        // tooltip.
        ApplyModeButtonLock(CustomModeButton, locked, WpfStrings.L("右键直接打开自定义窗口", "Right-click to open the custom window"));
        ApplyModeButtonLock(SilentTurboModeButton, locked);
    }

    private static void ApplyModeButtonLock(ToggleButton button, bool locked, string idleToolTip = null)
    {
        if (button is null) return;
        button.IsEnabled = !locked;
        // Locked buttons are disabled and dimmed to 45% opacity.
        button.Opacity = locked ? 0.45 : 1.0;
        button.ToolTip = locked
            ? WpfStrings.L("已关闭：设置里「允许离电使用狂暴/自定义模式」", "Disabled: allow Turbo/Custom on battery is off")
            : idleToolTip;
    }

    /// <summary>EC 本地控制下离电收口：离电且设置禁止狂暴/自定义时，固件在狂暴或自定义档就切到静音档。</summary>
    private async Task EnforceEcBatteryModeLockAsync(string reason)
    {
        try
        {
            if (!PerfBatteryLockActive) return;
            // With GCU connected the firmware manages modes itself, so nothing is switched.
            if (WpfBackend.MachineGcuConnected) { Logger.WriteLine("[perf-battery] GCU 模式 ⇒ 不干预离电切档（" + reason + "）"); return; }
            // 以固件当前档为准（只读）。
            int cur = WpfBackend.GcuTryReadVisualMode(out int fw) ? fw : -1;
            // Modes 1 and 3 are moved to mode 2: on battery with the lock active, firmware mode 3
            // is logged and switched to 2.
            if (cur == 1 || cur == 3)
            {
                Logger.WriteError("[perf-battery] 离电且设置禁止狂暴/自定义（当前档=" + cur + " · " + reason + "）⇒ 切静音");
                // The buttons are locked before the switch is awaited, so they can't be used
                // during it.
                ApplyPerfBatteryLock();
                await SwitchModeAsync(2);
            }
        }
        catch (Exception ex) { Logger.WriteLine("[perf-battery] 离电档位收口失败（已吞掉）：" + ex.GetType().Name); }
    }

    /// <summary>刷新率分段：从 ScreenNative.GetAvailableRefreshRates + ScreenControl.MIN_RATE 构建档位；相同签名就只刷新高亮。</summary>
    private void SyncRefreshRateState()
    {
        try
        {
            AutoRefreshSwitch.IsChecked = AppConfig.Is("screen_auto");
            // 下限用 ScreenControl.MIN_RATE，未初始化则 60 兜底
            int minRate = ScreenControl.MIN_RATE > 0 ? ScreenControl.MIN_RATE : 60;
            int cur = ScreenNative.GetRefreshRate(null);
            // Rates below the minimum are dropped, and the rest are deduplicated and sorted
            // ascending.
            var rates = ScreenNative.GetAvailableRefreshRates(null, true).Where(r => r >= minRate).Distinct().OrderBy(r => r).ToList();
            // If nothing usable is reported, the list is built from the minimum plus a higher
            // current rate: minimum 60 and current 120 gives 60,120; a current rate of 0 gives
            // just 60.
            if (rates.Count == 0) { rates.Add(minRate); if (cur > minRate) rates.Add(cur); rates = rates.Distinct().OrderBy(r => r).ToList(); }
            int high = rates[rates.Count - 1];
            _refreshHighHz = high;   // 记下本机实际可用的最高刷新率
            var signature = string.Join(",", rates);
            // The buttons are rebuilt only when the joined list, for example "60,120,144",
            // changes; otherwise only the selection is refreshed.
            if (!string.Equals(signature, _miniRefreshRateSignature, StringComparison.Ordinal))
            {
                _miniRefreshRateSignature = signature;
                RebuildMiniRefreshButtons(rates);
            }
            // When the current rate can't be read (0 or less), the highest rate is selected.
            SelectMiniRefreshButton(cur > 0 ? cur : high);
        }
        catch { /* 显示器查询异常就保持上次状态，不影响主界面 */ }
    }

    /// <summary>按刷新率列表重建分段按钮（Tag 存 Hz）。</summary>
    private void RebuildMiniRefreshButtons(IReadOnlyList<int> rates)
    {
        if (RefreshRatePanel is null) return;
        RefreshRatePanel.Children.Clear();
        _miniRefreshButtons.Clear();
        // Each button gets 2px side margins only when there is more than one.
        int count = Math.Max(1, rates.Count);
        for (int i = 0; i < rates.Count; i++)
        {
            var seg = new ToggleButton
            {
                Content = rates[i].ToString() + "Hz",
                Tag = rates[i].ToString(),
                Style = (Style)FindResource("RefreshSegment"),
                Margin = new Thickness(count > 1 ? 2 : 0, 0, count > 1 ? 2 : 0, 0)
            };
            seg.Click += RefreshRate_Click;
            RefreshRatePanel.Children.Add(seg);
            _miniRefreshButtons.Add(seg);
        }
    }

    private void SelectMiniRefreshButton(int hz)
    {
        ToggleButton active = null;
        foreach (var seg in _miniRefreshButtons)
        {
            int value = (seg.Tag is string tag && int.TryParse(tag, out var tagHz)) ? tagHz : -1;
            // Matches within 2 Hz, so a reported 59 checks the 60Hz button; more than one button
            // can be checked, and the last match is the one highlighted.
            bool match = value > 0 && Math.Abs(value - hz) <= 2;
            seg.IsChecked = match;
            if (match) active = seg;
        }
        HighlightMiniRefresh();
        if (active is not null) HighlightSegment(active);
    }

    private void HighlightMiniRefresh()
    {
        var active = _miniRefreshButtons.FirstOrDefault(b => b.IsChecked == true);
        if (active is not null) HighlightSegment(active);
    }

    /// <summary>显卡模式：eco(0)/hybrid(1)/direct(2)；高亮当前模式；pending 时高亮改橙色并显示提示。</summary>
    private void UpdateGpuButtons(int mode, bool pending)
    {
        var buttons = new[] { GpuEcoButton, GpuHybridButton, GpuDirectButton };
        // A mode outside 0 to 2 unchecks all three buttons.
        for (int i = 0; i < buttons.Length; i++) buttons[i].IsChecked = (i == mode);
        if (mode >= 0 && mode < buttons.Length)
        {
            var active = buttons[mode];
            // pending 色作为 override 传入；非 pending 清掉 override（回归全局高亮色）
            HighlightSegment(active, pending
                ? Color.FromRgb(250, 204, 21)   // 橙（待重启生效）
                : null);
            // While pending, the active button also gets a dark background behind the amber
            // border.
            if (pending) active.Background = new SolidColorBrush(Color.FromRgb(58, 44, 0));
        }
        else if (buttons[0].Parent is Panel panel)
        {
            // 无选中态 ⇒ 清掉边框
            ClearSegmentBorders(panel);
        }
        GpuPendingText.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;  // 橙字提示
    }

    private async void IgpuSavingPreview_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the mode string OFF, ON or AUTO set in BuildIgpuSavingRow.
        if (sender is ToggleButton seg && seg.Tag is string mode)
            await SwitchIgpuSavingAsync(mode);
    }

    private void BuildIgpuSavingRow()
    {
        // Builds the row only once, and only when its host exists.
        if (IgpuSavingHost == null || IgpuSavingPreviewRow != null) return;

        var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        // Three columns: the label and the status size to their content, and the button row takes
        // the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new TextBlock
        {
            Text = WpfStrings.OriginalStyleWindow_Text_14,
            Style = (Style)FindResource("RowLabel"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        _igpuSavingLabel = label;
        grid.Children.Add(label);

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        Grid.SetColumn(buttons, 1);
        // Pf is a local function declared further down; each call adds a button to the captured
        // buttons panel and returns it.
        IgpuSavingOffPreview = Pf(WpfStrings.OriginalStyleWindow_Content_5, "OFF");
        IgpuSavingOnPreview = Pf(WpfStrings.IgpuSavingOnPreview_Content, "ON");
        IgpuSavingAutoPreview = Pf(WpfStrings.OriginalStyleWindow_Content_6, "AUTO");
        // AUTO starts checked and its margin is set to zero in place of the style's margin.
        IgpuSavingAutoPreview.IsChecked = true;
        IgpuSavingAutoPreview.Margin = new Thickness(0);
        grid.Children.Add(buttons);

        IgpuSavingPreviewStatus = new TextBlock
        {
            Text = WpfStrings.IgpuSavingPreviewStatus_Text,
            Style = (Style)FindResource("MutedText"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(IgpuSavingPreviewStatus, 2);
        grid.Children.Add(IgpuSavingPreviewStatus);

        ToggleButton Pf(string text, string mode)
        {
            var b = new ToggleButton { Content = text, Tag = mode, Style = (Style)FindResource("MiniDot"), Width = 76 };
            b.Click += IgpuSavingPreview_Click;
            buttons.Children.Add(b);
            return b;
        }

        IgpuSavingPreviewRow = grid;
        // The host's existing children are replaced by the built row.
        IgpuSavingHost.Children.Clear();
        IgpuSavingHost.Children.Add(grid);
    }

    private void VisualiseIgpuSaving()
    {
        var hw = _backendProbe?.Hw;
        if (hw == null) return;

        // Prefers the probe's current GPU mode; a nonzero acpi_igpu_auto setting passes 3 in place
        // of WpfBackend.IgpuOnlySaveMode.
        ApplyIgpuVisual(new IgpuVisualSnapshot(
            _backendProbe?.CurrentGpuMode ?? hw.GpuMode,
            WpfBackend.SupportsGpuHotSwap,
            _backendProbe?.HasPendingGpuRestart == true,
            AppConfig.Get("acpi_igpu_auto", 0) != 0 ? 3 : WpfBackend.IgpuOnlySaveMode,
            WpfBackend.IgpuSwitchSupported));
    }
}
