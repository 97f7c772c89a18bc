/*
 * After an unlock, waits two seconds and then writes the active mode's CPU temperature target
 * again through the shared SMU. The write happens only when the CPU is AMD, the mode has TCC on,
 * the process runs as administrator, the target is in range and the SMU exists; otherwise the
 * method returns quietly.
 */
using System;
using System.Threading.Tasks;
using L_Welvolin.WpfP0;
using CalleVel.Helpers;
using CalleVel.Mode;

namespace L_Welvolin.WpfP0.Services
{
    using CalleVel;
    using PawnIO;

    /// <summary>
    /// 解锁后 CPU 温度墙重放：延迟 2s 后，仅在 AMD、当前档开了温度墙且以管理员运行时，
    /// 把当前档的温度墙经 SharedSmu 重新写入。失败只记日志。
    /// </summary>
    internal static class CpuTempReapplyService
    {
        internal static async Task ReapplyAfterUnlockAsync()
        {
            try
            {
                // ConfigureAwait(false) lets the rest of the method continue on a thread-pool
                // thread instead of the caller's context.
                await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);

                // 仅 AMD
                if (!CpuInfo.IsAMD)
                    return;
                PerfModeSettings mode = ModeSettings.Load(ModeSettings.ActiveModeId);
                if (mode.TccOn != true || !ProcessHelper.IsUserAdministrator())
                    return;
                // A missing target becomes −1. Only values from CpuInfo.MinTemp to
                // CpuInfo.DefaultTemp inclusive are written.
                int mt = mode.TccTarget ?? -1;
                if (mt < CpuInfo.MinTemp || mt > CpuInfo.DefaultTemp)
                    return;

                var smu = ModeControl.SharedSmu;
                if (smu == null)
                    return; // SMU 未就绪则跳过

                var st = smu.SetThm(mt);
                Logger.WriteLine("[session] 解锁后重放 CPU 温度墙=" + mt + "℃ ⇒ " + st);
            }
            catch (Exception ex)
            {
                // 失败只记日志，不影响解锁结果
                Logger.WriteLine("[session] 解锁后重放 CPU 温度墙失败（已吞掉）：" + ex.Message);
            }
        }
    }
}
