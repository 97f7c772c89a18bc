/*
 * Decides once per boot whether the previous shutdown was clean, using AppConfig markers. On a new
 * boot, EvaluateForThisBoot reads the armed and clean-exit keys: not armed gives FirstRun, armed
 * with the marker gives Clean, and armed without it gives Abnormal. It then arms the guard,
 * removes the marker, and stores the boot identity and the verdict name. MarkCleanExit writes the
 * marker again on exit unless a crash buffer was flushed. A second start within the same boot
 * reuses the stored verdict because the marker has already been consumed.
 */
using System.Globalization;

using Microsoft.Win32;

namespace CalleVel.Hardware;

/// <summary>
///   CO 启动自动下发的安全闸：区分"上次是正常退出"还是"崩溃/停电/被强杀"，
///   上次为异常退出（Abnormal）时本次启动不自动下发。
///   干净退出时写标记；每次启动读取并清掉标记，据此给出本次 boot 的判定并落盘。
/// </summary>
internal static class CpuCoAutoApplyGuard {
    internal const string CleanExitKey = "cpu_co_clean_exit";
    internal const string ArmedKey = "cpu_co_guard_armed";
    internal const string BootKey = "cpu_co_guard_boot";
    internal const string VerdictKey = "cpu_co_guard_verdict";
    internal const string CleanName = "clean";
    internal const string FirstRunName = "first_run";
    internal const string AbnormalName = "abnormal";

    /// <summary>
    ///   非 null 时覆盖真决策（测试钩）：UiVerdict 直接返回它，EvaluateForThisBoot 也以它为结论。
    /// </summary>
    internal static CpuCoShutdownVerdict? VerdictOverride { get; set; }
    /// <summary>
    /// Stays NotEvaluated until EvaluateForThisBoot runs in this process.
    /// </summary>
    private static CpuCoShutdownVerdict _lastVerdict = CpuCoShutdownVerdict.NotEvaluated;

    /// <summary>本进程最近一次 EvaluateForThisBoot() 的结论。</summary>
    internal static CpuCoShutdownVerdict LastVerdict => _lastVerdict;

    /// <summary>本进程判定是否为异常退出。</summary>
    internal static bool WasAbnormal => LastVerdict == CpuCoShutdownVerdict.Abnormal;

    /// <summary>给 UI 的统一入口：覆盖 > 本进程判定 > 同一 boot 的配置缓存。</summary>
    internal static CpuCoShutdownVerdict UiVerdict {
        get {
            if (VerdictOverride.HasValue) return VerdictOverride.Value;
            if (_lastVerdict != CpuCoShutdownVerdict.NotEvaluated) return _lastVerdict;
            // A verdict stored under a different boot identity, or under none, gives NotEvaluated.
            if (AppConfig.GetString(BootKey, null) != BootIdentity(DateTime.UtcNow, Environment.TickCount64))
                return CpuCoShutdownVerdict.NotEvaluated;   // 旧 boot 的残值不冒充当前判定
            return Parse(GetStringOrNull(VerdictKey));
        }
    }

    /// <summary>
    ///   由 UTC 当前时间减去开机毫秒数推出开机时刻，取分钟精度作为 boot 身份。
    /// </summary>
    internal static string BootIdentity(DateTime utcNow, long tickCount64) =>
        (utcNow - TimeSpan.FromMilliseconds(tickCount64))
        .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    ///   本次启动的判定。同一 boot 已有判定 ⇒ 直接采用、不再读标记；
    ///   否则读标记、判定并落盘。
    /// </summary>
    internal static CpuCoShutdownVerdict EvaluateForThisBoot() {
        if (VerdictOverride.HasValue) {
            _lastVerdict = VerdictOverride.Value;
            Logger.WriteLine("[cpu-co] shutdown guard: verdict forced by override -> " + Name(_lastVerdict));
            return _lastVerdict;   // 覆盖值不落盘
        }
        // Example: at 10:30:20 UTC with 3,600,000 ms of uptime the boot time is 09:30:20, giving
        // "…09:30". Later calls in the same boot give the same string as long as the derived time
        // stays within that minute.
        var boot = BootIdentity(DateTime.UtcNow, Environment.TickCount64);
        var storedVerdict = GetStringOrNull(VerdictKey);
        // Reuse requires a matching boot and a verdict name that parses; anything else falls
        // through to reading the markers.
        if (GetStringOrNull(BootKey) == boot) {
            var sameBootVerdict = Parse(storedVerdict);
            if (sameBootVerdict != CpuCoShutdownVerdict.NotEvaluated) {
                _lastVerdict = sameBootVerdict;
                Logger.WriteLine($"[cpu-co] shutdown guard: already decided this boot -> {Name(sameBootVerdict)} (boot {boot}); clean-exit marker not re-read");
                return sameBootVerdict;
            }
        }
        var armed = AppConfig.Is(ArmedKey);
        var cleanMarker = AppConfig.Is(CleanExitKey);
        CpuCoShutdownVerdict verdict;
        if (!armed) verdict = CpuCoShutdownVerdict.FirstRun;
        else if (cleanMarker) verdict = CpuCoShutdownVerdict.Clean;
        else verdict = CpuCoShutdownVerdict.Abnormal;
        // Arming on the first run means that any later start which finds no clean marker yields
        // Abnormal.
        if (!armed) AppConfig.Set(ArmedKey, 1);
        // Once removed, the marker is absent if this session then crashes, so the next boot reads
        // Abnormal.
        if (cleanMarker) AppConfig.Remove(CleanExitKey);   // 每次开机把干净标记清回"未知"
        AppConfig.Set(BootKey, boot);
        AppConfig.Set(VerdictKey, Name(verdict));
        // The flush stores the consumed marker, the arming and the verdict right away, so they
        // persist even if the process dies before exiting cleanly.
        AppConfig.Flush();
        _lastVerdict = verdict;
        Logger.WriteLine($"[cpu-co] shutdown guard: armed={armed} cleanExitMarker={cleanMarker} -> {Name(verdict)} (boot {boot})");
        return verdict;
    }

    /// <summary>退出路径调用；本进程若已冲刷过崩溃缓冲则不写标记。</summary>
    internal static void MarkCleanExit(string reason) {
        try {
            // A crash flush in this process leaves the marker absent, so the next boot reads
            // Abnormal.
            if (Logger.CrashFlushed) {
                Logger.WriteLine("[cpu-co] clean-exit marker NOT written (" + reason + "): a crash buffer was flushed in this process");
                return;
            }
            AppConfig.Set(CleanExitKey, 1);
            AppConfig.Flush();
            Logger.WriteLine($"[cpu-co] clean-exit marker written ({reason}) -> next start may auto-apply");
        } catch (Exception ex) { Logger.WriteLine("[cpu-co] clean-exit marker failed: " + ex.Message); }
    }
    /// <summary>
    /// NotEvaluated maps to "not_evaluated", which Parse does not recognise and therefore maps back
    /// to NotEvaluated.
    /// </summary>
    internal static string Name(CpuCoShutdownVerdict verdict) => verdict switch {
        CpuCoShutdownVerdict.Clean => CleanName,
        CpuCoShutdownVerdict.FirstRun => FirstRunName,
        CpuCoShutdownVerdict.Abnormal => AbnormalName,
        _ => "not_evaluated",
    };
    internal static string Describe(CpuCoShutdownVerdict verdict) => verdict switch {
        CpuCoShutdownVerdict.Clean => "last shutdown was clean",
        CpuCoShutdownVerdict.FirstRun => "first run for this feature (no marker yet) -> treated as clean",
        CpuCoShutdownVerdict.Abnormal => "last shutdown was NOT clean (crash / power loss / forced kill)",
        _ => "not evaluated in this process",
    };
    /// <summary>
    /// The comparison is exact and case-sensitive; null and unknown text both give NotEvaluated.
    /// </summary>
    private static CpuCoShutdownVerdict Parse(string? text)
        => text == CleanName ? CpuCoShutdownVerdict.Clean
         : text == FirstRunName ? CpuCoShutdownVerdict.FirstRun
         : text == AbnormalName ? CpuCoShutdownVerdict.Abnormal
         : CpuCoShutdownVerdict.NotEvaluated;
    /// <summary>
    /// Checks Exists first, so a missing key gives null rather than reaching GetString.
    /// </summary>
    private static string? GetStringOrNull(string key) => AppConfig.Exists(key) ? AppConfig.GetString(key, null) : null;
}

/// <summary>上次关机判定：NotEvaluated = 本进程尚未判定。</summary>
internal enum CpuCoShutdownVerdict { NotEvaluated, FirstRun, Clean, Abnormal }
