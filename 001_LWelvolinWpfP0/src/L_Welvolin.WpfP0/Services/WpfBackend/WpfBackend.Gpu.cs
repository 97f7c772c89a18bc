using System;
using System.Diagnostics;
using System.Threading.Tasks;
using CalleVel;
using CalleVel.Gpu;
using CalleVel.Gpu.NVidia;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;

namespace L_Welvolin.WpfP0.Services;

internal static partial class WpfBackend
{
    private const string GpuOcCleanExitKey = "gpu_oc_clean_exit";
    private const string AcpiIgpuOnlyKey = "acpi_igpu_only";
    private const string IgpuForcedSilenceKey = "igpu_forced_silence";

    internal static DgpuGenerationKind? DgpuGeneration => HwOrProgram?.DgpuGeneration;

    internal static bool SupportsGpuHotSwap => SupportsFeature("GpuHotSwap", CapabilityFlag("GpuHotSwap"));

    /// <summary>后端明确上报过独显直连能力时给出结论，未上报为 null。</summary>
    internal static bool? SupportsDgpuDirectIfKnown => HwOrProgram?.DgpuDirectStatusSupport;

    /// <summary>后端明确上报过纯核显能力时给出结论（被固件锁住的不提供），未上报为 null。</summary>
    internal static bool? CanOfferIgpuOnlyIfKnown
        => HwOrProgram is { IgpuOnlyStatusSupport: { } supported } hw ? supported && hw.IgpuSwitchBlocked != true : null;

    // ---- GPU 功耗（TGP / 动态加速）----
    internal static int GpuTgp => HwOrProgram?.GpuTgp ?? 0;
    /// <summary>
    /// -1 marks an unreported bound when there is no backend.
    /// </summary>
    internal static int GpuTgpMinimum => HwOrProgram?.GpuTgpMinimum ?? -1;
    internal static int GpuTgpMaximum => HwOrProgram?.GpuTgpMaximum ?? -1;
    internal static bool GpuTgpAdjustable => RangeAdjustable(GpuTgpMinimum, GpuTgpMaximum);
    internal static bool GpuDbSwitch => HwOrProgram?.GpuDynamicBoostSwitch == true;
    internal static int GpuDb => HwOrProgram?.GpuDynamicBoost ?? 0;

    // 动态加速范围：GCU 上报，否则按 EC 的 GPU 功耗区间（0…DB 上限）。
    internal static int GpuDbMinimum => HwOrProgram is { } hw
        ? hw.GpuDynamicBoostMinimum >= 0 ? hw.GpuDynamicBoostMinimum : TryGetGpuTgpRange(hw, out _) ? 0 : -1
        : -1;
    internal static int GpuDbMaximum => HwOrProgram is { } hw
        ? hw.GpuDynamicBoostMaximum >= 0 ? hw.GpuDynamicBoostMaximum : TryGetGpuTgpRange(hw, out var range) ? range.DbMaxWatts : -1
        : -1;
    internal static bool GpuDynamicBoostAdjustable => RangeAdjustable(GpuDbMinimum, GpuDbMaximum);

    private static readonly object TgpRangeGate = new();
    /// <summary>
    /// Tick starts at -30000, so the first call is already past the 30 s window and always probes.
    /// </summary>
    private static (long Tick, bool Ok, EcGpuPower.Capabilities Range) _tgpRange = (-30_000, false, default);

    /// <summary>EC 的 GPU 功耗区间（基础档下限/上限、DB 上限）：NVML → nvidia-smi → 后端 TGP 范围；30 秒内复用。</summary>
    internal static bool TryGetGpuTgpRange(WelvolinHw? hw, out EcGpuPower.Capabilities range)
    {
        lock (TgpRangeGate)
        {
            // A failed probe is cached as well, so a missing range is retried at most once every
            // 30 s.
            if (Environment.TickCount64 - _tgpRange.Tick >= 30_000)
                _tgpRange = (Environment.TickCount64, EcGpuPower.TryGetCapabilities(hw, out var caps, out _), caps);
            range = _tgpRange.Range;
            return _tgpRange.Ok;
        }
    }

    /// <summary>GPU 动态加速可经 EC 同步：能算出本机 GPU 功耗区间。</summary>
    internal static bool GpuDbAvailable => HwOrProgram is { } hw && TryGetGpuTgpRange(hw, out _);

    /// <summary>按档位写 EC 的 GPU 基础档与动态加速：狂暴=基础上限+DB，均衡=基础下限+DB，安静=基础下限、DB 关。</summary>
    internal static void GpuDbSyncForVisualMode(int mode, string reason)
    {
        var hw = HwOrProgram;
        if (hw == null || !TryGetGpuTgpRange(hw, out var range)) return;
        var (baseTgp, dbWatts, dbOn) = GpuDbTargetForMode(mode, range);
        bool ok = EcGpuPower.TryApply(hw, baseTgp, dbWatts, dbOn, out string detail);
        Logger.WriteLine($"[db] {reason}：档位={mode} 基础={baseTgp}W DB={(dbOn ? dbWatts + "W" : "关")} ⇒ {(ok ? "已写入" : "失败")} {detail}");
    }

    /// <summary>
    /// Mode 1 is turbo (base max plus DB), mode 2 is quiet (floor, DB off), and any other value is
    /// balanced (floor plus DB).
    /// </summary>
    internal static (int BaseTgp, int DbWatts, bool DbOn) GpuDbTargetForMode(int mode, EcGpuPower.Capabilities range) => mode switch
    {
        1 => (range.BaseMaxWatts, range.DbMaxWatts, true),
        2 => (range.FloorWatts, 0, false),
        _ => (range.FloorWatts, range.DbMaxWatts, true),
    };

    // ---- GPU 超频 ----
    /// <summary>本次会话已成功开启的超频（界面写入）。</summary>
    internal static bool GpuOverclockEnabled { get; set; }
    internal static bool GpuOverclockIntentOn => WelvolinService.GpuOcIntentOn;
    internal static bool HwGpuOverclockEnabled => HwOrProgram?.GpuOverclockEnabled == true;
    internal static bool SupportsGpuOverclock => HwOrProgram?.SupportsGpuOverclock == true;
    internal static int EffectiveGpuCoreClockOffset => HwOrProgram?.EffectiveGpuCoreClockOffset ?? 0;
    internal static int EffectiveGpuMemoryClockOffset => HwOrProgram?.EffectiveGpuMemoryClockOffset ?? 0;

    // 用户可设的频偏范围：只允许正偏移，上限取驱动 P0 范围（读不到取后端范围），不超过界面上限。
    internal static int GpuCoreOffsetUserMinimum => UserOffsetRange().CoreMin;
    internal static int GpuCoreOffsetUserMaximum => UserOffsetRange().CoreMax;
    internal static int GpuMemoryOffsetUserMinimum => UserOffsetRange().MemMin;
    internal static int GpuMemoryOffsetUserMaximum => UserOffsetRange().MemMax;

    private static (int CoreMin, int CoreMax, int MemMin, int MemMax) UserOffsetRange()
    {
        int coreMin, coreMax, memMin, memMax;
        if (!NvapiPStates.TryGetP0OffsetRange(out coreMin, out coreMax, out memMin, out memMax))
        {
            var hw = HwOrProgram;
            // With no range from either the driver or the backend, all four bounds are -1.
            if (hw == null) return (-1, -1, -1, -1);
            (coreMin, coreMax, memMin, memMax) = (hw.GpuCoreOffsetMinimum, hw.GpuCoreOffsetMaximum, hw.GpuMemoryOffsetMinimum, hw.GpuMemoryOffsetMaximum);
        }
        // Negative minimums are raised to 0 and maximums capped at UiOffsetMaximumMhz. With a cap
        // of 1000, a driver range of -500 to 1500 becomes 0 to 1000.
        return (Math.Max(0, coreMin), Math.Min(coreMax, NvapiPStates.UiOffsetMaximumMhz),
                Math.Max(0, memMin), Math.Min(memMax, NvapiPStates.UiOffsetMaximumMhz));
    }

    /// <summary>
    /// 开机超频保护：上次没有干净退出（崩溃/断电/强杀）且超频意图开着 ⇒ 清掉意图并关闭超频，
    /// 避免不稳定的频偏开机再套上去。每次开机清掉干净退出标记。
    /// </summary>
    internal static async Task ApplyGpuOcGuardAsync()
    {
        // The marker is read and cleared on every start, so it only vouches for the previous run;
        // this run's exit must write it again.
        bool clean = AppConfig.Is(GpuOcCleanExitKey);
        AppConfig.Remove(GpuOcCleanExitKey);
        AppConfig.Flush();
        // Nothing to do after a clean exit or when the overclock intent is off.
        if (clean || !WelvolinService.GpuOcIntentOn) return;
        // The intent is cleared before the hardware call, so the offsets are not reapplied even if
        // turning overclock off fails.
        WelvolinService.SaveGpuOcIntent(false);
        GpuOverclockEnabled = false;
        // With no service the result is false, and that is what gets logged.
        bool off = Service is { } svc && await svc.ApplyGpuOverclock(false, false).ConfigureAwait(false);
        Logger.WriteError("[gpu-oc] 上次未干净退出且超频意图开着 ⇒ 清除超频意图并关闭超频：" + off);
    }

    internal static void MarkGpuOcCleanExit(string reason)
    {
        // After a crash flush the exit is not clean, so no marker is written and the next start
        // runs the guard.
        if (Logger.CrashFlushed) return;
        AppConfig.Set(GpuOcCleanExitKey, 1);
        AppConfig.Flush();
        Logger.WriteLine($"[gpu-oc] clean-exit marker written ({reason})");
    }

    internal static void MarkCpuCoCleanExit(string reason) => CpuCoAutoApplyGuard.MarkCleanExit(reason);

    /// <summary>睡眠前把驱动 P0 频偏归零（唤醒后按超频意图重新套用）。</summary>
    internal static void ResetDgpuOverclockForSleep()
    {
        // Skips the write when the offsets cannot be read or are already both 0.
        if (!NvapiPStates.TryGetP0Offsets(out int core, out int memory) || (core == 0 && memory == 0)) return;
        bool ok = NvapiPStates.TrySetP0Offsets(0, 0, out _, out _);
        Logger.WriteError($"[gpu-oc] 睡眠前 P0 频偏 {core}/{memory} ⇒ 归零 {(ok ? "成功" : "失败：" + NvapiPStates.LastError)}");
    }

    // ---- 核显省电 ----
    /// <summary>本机 ACPI 核显直连通道（声明表给出本地通道）。</summary>
    internal static bool IgpuLocalSilenceAvailable => HwOrProgram is { } hw
        && FeatureGate.Get(FeatureId.IgpuOnly, hw).Channel is BackendChannel.Local or BackendChannel.LocalEc;

    internal static bool IgpuSwitchUsesAcpi => IgpuLocalSilenceAvailable && !MachineGcuConnected;

    internal static bool IgpuSwitchSupported => SupportsFeature("IgpuOnly", CapabilityFlag("IgpuOnly") || IgpuLocalSilenceAvailable);

    /// <summary>核显省电档：0=开 1=关 3=自动 -1=未知；ACPI 通道按本机记录的开关，其余按后端回读。</summary>
    internal static int IgpuOnlySaveMode => IgpuSwitchUsesAcpi
        ? (AppConfig.Is(AcpiIgpuOnlyKey) ? IgpuOnlySaveModeDecision.ModeOn : IgpuOnlySaveModeDecision.ModeOff)
        : HwOrProgram?.IgpuOnlySaveMode ?? IgpuOnlySaveModeDecision.ModeUnknown;

    internal static int ParseIgpuOnlySaveMode(string mode)
        => IgpuOnlySaveModeDecision.TryResolveTargetMode(mode.ToUpperInvariant(), out int target) ? target : IgpuOnlySaveModeDecision.ModeUnknown;

    internal static void SetAcpiIgpuOnlyState(bool on)
    {
        AppConfig.Set(AcpiIgpuOnlyKey, on ? 1 : 0);
        AppConfig.Flush();
    }

    internal static void IgpuMarkForcedSilence()
    {
        AppConfig.Set(IgpuForcedSilenceKey, 1);
        AppConfig.Flush();
    }

    internal static void IgpuClearForcedSilence()
    {
        AppConfig.Remove(IgpuForcedSilenceKey);
        AppConfig.Flush();
    }

    /// <summary>上次是强杀占用者后静默独显的：开机先把独显放回来，免得重启后占用者找不到独显。</summary>
    internal static bool IgpuRecoverForcedSilenceOnStartup(out string detail)
    {
        detail = "";
        // False only when no forced silence was recorded; true means detail holds the outcome,
        // success or failure.
        if (!AppConfig.Is(IgpuForcedSilenceKey)) return false;
        if (!WelvolinHardwareInterop.SafeLeaveIgpuOnlyMode(out detail))
        {
            detail = "强制静默的独显恢复失败：" + detail;
            // Both flags are kept on failure, so recovery is tried again on the next start.
            return true;
        }
        SetAcpiIgpuOnlyState(false);
        IgpuClearForcedSilence();
        detail = "已恢复上次强制静默的独显：" + detail;
        return true;
    }

    /// <summary>结束可安全关闭的独显占用进程（跳过本进程、受保护进程与系统目录下的程序）。</summary>
    internal static void IgpuKillClosableOccupants(out int killed)
    {
        killed = 0;
        if (!NvidiaGpuControl.TryGetActiveDgpuApplications(out var apps)) return;
        using var self = Process.GetCurrentProcess();
        // ReadImagePath lets the plan see each process's image path when deciding which occupants
        // to spare.
        var plan = DgpuForceKillPlanBuilder.TryPlan(apps, self.Id, self.SessionId, forceConfirmed: true, ReadImagePath);
        foreach (var app in plan.SafeToKill)
        {
            try
            {
                using var process = Process.GetProcessById(app.ProcessId);
                // A reused PID has a different start time and is skipped.
                if (app.StartedAtUtc is { } started && process.StartTime.ToUniversalTime() != started) continue;
                process.Kill();
                killed++;
                Logger.WriteError($"[igpu] 结束独显占用：{app.ProcessName}({app.ProcessId})");
            }
            catch (Exception ex) { Logger.WriteLine($"[igpu] 结束 {app.ProcessName} 失败：{ex.Message}"); }
        }
    }

    private static string? ReadImagePath(DgpuApplication app)
    {
        // Throws if the process has exited or cannot be inspected; nothing here catches it.
        using var process = Process.GetProcessById(app.ProcessId);
        return process.MainModule?.FileName;
    }
}
