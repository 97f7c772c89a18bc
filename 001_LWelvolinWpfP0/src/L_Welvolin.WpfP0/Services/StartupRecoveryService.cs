/*
 * Runs a one-time startup recovery sequence on a background task. It first polls for a usable
 * backend hardware object, then issues a fixed series of restore steps in order. Each step is
 * wrapped by Try, so an exception is logged and the sequence moves on to the next step. The
 * 20-second isolation guard starts right after the first alignment step. The display toggle,
 * lighting and water cooler steps start their own delayed tasks and return at once, so their work
 * finishes after this sequence has logged its end. WpfBackend.EcModeActive is read separately by
 * the alignment step, by every guard tick and by the final service sync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using L_Welvolin.WpfP0.Resources;
using CalleVel;
using CalleVel.Helpers;
using CalleVel.Hardware;
using CalleVel.Mode;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 应用启动后的自动恢复调度。
///
/// 步骤：
/// 1. 等后端连上（0.25s 轮询；60s 内未连上 ⇒ 跳过恢复，不重试）
/// 2. OfficialConsoleIsolation.AlignBeforeReady（按 EC / GCU 模式对齐隔离），随后启动隔离守卫
/// 3. PerfModeService 未创建时补建
/// 4. BatteryLimitRestore.RunOnce + ChargeGateKeepAlive.ResumeIfPinned
/// 5. WelvolinHw.RunDeferredFanStartupCleanup
/// 6. RuntimeCpuTuning.ApplySavedOnStartup（被保护跳过时提示）
/// 7. WujieFanCurveAutoApply.Schedule / EcFanCurveAutoApply.Schedule
/// 8. DisplayToggleRestore.RunOnceAsync（延迟 2.5s）
/// 9. CalibrationMode.ApplyOnStartup（「启动时应用校色」开启时本机重放校色档）
/// 10. LightingStartupRestore.RunOnceAsync（延迟 3s）
/// 11. PowerWallRestore.RunOnce
/// 12. WaterCoolerRestore.RunOnce（有保存值时延迟 4s 重放；水冷还没连上时等连上再重放）
/// 13. Pl4UnitAutoApply.ApplyIfNeeded
/// 14. OfficialConsoleIsolation.SyncServicesForMode（EC 暂停 / GCU 恢复官方服务）
///
/// 每站点 1 个 try/catch，失败吞掉、不重试。
/// </summary>
internal static class StartupRecoveryService
{
    /// <summary>
    /// 0 until Schedule first runs; Interlocked.Exchange sets it to 1 so that only the first caller
    /// proceeds, even across threads.
    /// </summary>
    private static int _scheduled;
    /// <summary>
    /// The same once-only flag, for StartIsolationGuard, so the guard loop is started at most once
    /// per process.
    /// </summary>
    private static int _guardStarted;

    /// <summary>
    /// 启动恢复总入口：只调度一次，整段放到后台任务执行，不阻塞 UI。
    /// </summary>
    internal static void Schedule()
    {
        // Exchange returns the previous value: the first call sees 0 and continues, and any later
        // call sees 1 and returns without scheduling again.
        if (Interlocked.Exchange(ref _scheduled, 1) != 0)
        {
            return;
        }
        // Task.Run keeps the polling and restore work off the caller's thread; the returned task
        // is discarded, so an exception escaping RunAsync is not observed here.
        _ = Task.Run(RunAsync);
    }

    private static async Task RunAsync()
    {
        // This is null only after 60 s with no usable backend; in EC mode a hw object that exists
        // but is not connected also counts as usable (see WaitForConnectedHwAsync).
        var hw = await WaitForConnectedHwAsync(TimeSpan.FromSeconds(60)).ConfigureAwait(false);
        if (hw is null)
        {
            Logger.WriteLine("[startup-recovery] 后端 60s 内未连接 ⇒ 跳过启动恢复（不重试）");
            return;
        }

        Logger.WriteLine("[startup-recovery] 后端已连接 ⇒ 开始启动恢复");

        Try("OfficialConsoleIsolation.AlignBeforeReady", () =>
        {
            if (WpfBackend.EcModeActive)
            {
                var (ok, note) = OfficialConsoleIsolation.EnsureEcModeIsolation();
                Logger.WriteLine("[startup-recovery] EC 模式隔离对齐 ⇒ " + (ok ? "完成" : "未完全生效") + " · " + note);
                Logger.WriteLine("[startup-recovery] 按键上报=" + GcuEcExperimental.TryEnableHotkeyNotify());
            }
            else
            {
                var (ok, note) = OfficialConsoleIsolation.EnsureGcuModeUiIsolation();
                Logger.WriteLine("[startup-recovery] GCU 模式界面隔离 ⇒ " + (ok ? "完成" : "未完成") + " · " + note);
            }
        });

        // Started after the alignment step even if that step threw, since Try swallows the
        // exception.
        StartIsolationGuard();

        Try("PerfModeService.EnsureCreated", () =>
        {
            if (PerfModeService.Instance is null)
            {
                var created = WpfBackend.EnsurePerfModeService();
                Logger.WriteLine("[startup-recovery] 自定义档服务创建=" + created);
            }
        });

        Try("BatteryLimitRestore.RunOnce", () =>
        {
            BatteryLimitRestore.RunOnce("WPF 启动恢复");

            // The nested Try gives the keep-alive its own log line and keeps its failure from
            // being reported as a BatteryLimitRestore failure; it runs only if RunOnce returned
            // without throwing.
            Try("ChargeGateKeepAlive.ResumeIfPinned", ChargeGateKeepAlive.ResumeIfPinned);
        });

        Try("RunDeferredFanStartupCleanup", () =>
        {
            hw.RunDeferredFanStartupCleanup();
        });

        Try("RuntimeCpuTuning.ApplySavedOnStartup", () =>
        {
            RuntimeCpuTuning.ApplySavedOnStartup(false);
            // SkippedByGuard is read right after the apply call, so it reflects the decision made
            // by that call.
            if (RuntimeCpuTuning.SkippedByGuard)
            {
                // The toast is best-effort; a failure to show it is ignored, so it does not mark
                // the whole step as failed.
                try { ToastService.Show("分核负压：上次非正常关机，本次未自动应用（自动应用开关已关闭）", true); } catch { }
            }
        });

        Try("WujieFanCurveAutoApply.Schedule", WujieFanCurveAutoApply.Schedule);
        Try("EcFanCurveAutoApply.Schedule", EcFanCurveAutoApply.Schedule);

        // Try only covers starting the task; an exception inside the delayed task is neither
        // caught nor logged by Try.
        Try("DisplayToggleRestore.RunOnceAsync", () =>
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(2500).ConfigureAwait(false);
                await DisplayToggleRestore.RunOnceAsync().ConfigureAwait(false);
            });
        });

        Try("CalibrationMode.ApplyOnStartup", CalibrationMode.ApplyOnStartup);

        // Same pattern with a 3 s delay; the task uses the hw captured after the wait and runs
        // outside Try.
        Try("LightingStartupRestore.RunOnce", () =>
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(3000).ConfigureAwait(false);
                await LightingStartupRestore.RunOnceAsync(hw).ConfigureAwait(false);
            });
        });

        Try("PowerWallRestore.RunOnce", () => PowerWallRestore.RunOnce());

        Try("WaterCoolerRestore.RunOnce", () =>
        {
            // With no saved value, no routing is created and no task is started.
            if (!WaterCoolerRestore.HasSaved())
            {
                return;
            }
            // The delayed task has its own catch because Try has already returned by the time it
            // runs; routing creation, initialization and replay all happen 4 s later, and a null
            // routing ends the task silently.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(4000).ConfigureAwait(false);
                    var routing = WpfBackend.CreateWaterCoolerRouting();
                    if (routing is null) return;
                    await routing.InitializeAsync().ConfigureAwait(false);
                    await WaterCoolerRestore.RunOnce(routing).ConfigureAwait(false);
                }
                catch (Exception ex) { Logger.WriteError("[water-cooler] 启动重放异常：" + ex.Message); }
            });
        });

        Try("Pl4UnitAutoApply.ApplyIfNeeded", () =>
        {
            Pl4UnitAutoApply.ApplyIfNeeded("启动");
        });

        // Runs last, so services are paused or resumed for the current mode after every other step
        // has been issued.
        Try("OfficialConsoleIsolation.SyncServicesForMode", () =>
        {
            if (WpfBackend.EcModeActive)
            {
                var (_, note) = OfficialConsoleIsolation.PauseGcuServicesForEcMode();
                Logger.WriteLine("[startup-recovery] EC 模式 ⇒ " + note);
            }
            else
            {
                var (_, note) = OfficialConsoleIsolation.ResumeGcuServicesForEcMode();
                Logger.WriteLine("[startup-recovery] GCU 模式 ⇒ " + note);
            }
        });

        // Logged once the steps have been issued; the delayed tasks may still be pending.
        Logger.WriteLine("[startup-recovery] 启动恢复调度结束");
    }

    /// <summary>按当前模式周期性（20s）守住隔离；只启动一次。</summary>
    private static void StartIsolationGuard()
    {
        if (Interlocked.Exchange(ref _guardStarted, 1) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            // The first check happens 20 s after the guard starts, not immediately; the loop ends
            // only if WaitForNextTickAsync returns false.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
            while (await timer.WaitForNextTickAsync().ConfigureAwait(false))
            {
                try
                {
                    // The mode is read again on each tick, so a mode switch after startup changes
                    // which isolation is guarded from the next tick on.
                    var note = WpfBackend.EcModeActive
                        ? OfficialConsoleIsolation.GuardEcModeIsolation()
                        : OfficialConsoleIsolation.GuardGcuModeUiIsolation();
                    // An empty note means nothing to report, which keeps the log quiet on routine
                    // ticks.
                    if (note.Length > 0)
                    {
                        Logger.WriteLine("[startup-recovery] 隔离守卫 ⇒ " + note);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("[startup-recovery] 隔离守卫生效异常：" + ex.Message);
                }
            }
        });
    }

    private static async Task<WelvolinHw?> WaitForConnectedHwAsync(TimeSpan timeout)
    {
        // Example: a 60 s timeout with a 250 ms delay gives roughly 240 polls before null is
        // returned.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var hw = WpfBackend.Hw;
            if (hw is not null && hw.IsConnected)
            {
                return hw;
            }
            // In EC mode the hw object is returned even when IsConnected is false.
            if (hw is not null && WpfBackend.EcModeActive)
            {
                return hw;
            }
            await Task.Delay(250).ConfigureAwait(false);
        }
        return null;
    }

    private static void Try(string name, Action action)
    {
        try
        {
            action();
            // The same line is logged for a real success and for a step that skipped itself
            // internally, so the log cannot tell the two apart.
            Logger.WriteLine("[startup-recovery] " + name + " ⇒ 已执行（成功/由内部判据跳过）");
        }
        catch (Exception ex)
        {
            // Only the exception type name and message are logged, not the stack trace.
            Logger.WriteLine("[startup-recovery] " + name + " 失败（已吞掉，不重试）：" + ex.GetType().Name + " " + ex.Message);
        }
    }
}
