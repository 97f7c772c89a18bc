using System.Threading;
using System.Threading.Tasks;
using CalleVel.Hardware;
using CalleVel.Hardware.FanCurve;
using CalleVel.Mode;

namespace L_Welvolin.WpfP0.Services;

/// <summary>无界 SMU APU：开机按当前档保存的曲线重新启动 EC 风扇曲线。</summary>
internal static class WujieFanCurveAutoApply
{
    private static readonly object Owner = new();

    internal static void Schedule() => FanCurveAutoApply.Schedule(FanCurveBackendKind.Wujie,
        (modeId, cpu, gpu, load) => WujieFanCurveApply.Save(Owner, modeId, cpu, gpu,
            load.CpuTemps ?? FanCurveDefaults.WujieCpuTemperatures, load.GpuTemps ?? FanCurveDefaults.WujieGpuTemperatures,
            CalleVel.AppConfig.Is("wujie_fan_independent")));
}

/// <summary>同方 EC 风扇表：开机按当前档保存的曲线重新写入 EC。</summary>
internal static class EcFanCurveAutoApply
{
    internal static void Schedule() => FanCurveAutoApply.Schedule(FanCurveBackendKind.Ec,
        (modeId, cpu, gpu, load) => EcFanCurveApply.Save(modeId, cpu, gpu,
            load.CpuTemps ?? FanCurveDefaults.CpuTemperatures, load.GpuTemps ?? FanCurveDefaults.GpuTemperatures, true));
}

/// <summary>开机曲线重放：本机曲线后端对得上、当前档曲线开关开着且存有曲线时，后台下发一次。</summary>
internal static class FanCurveAutoApply
{
    private static int _scheduled;

    internal static void Schedule(FanCurveBackendKind kind,
        System.Func<string, int[], int[], FanCurveLoadResult, FanCurveApplyOutcome> apply)
    {
        var hw = FanCurveTarget.Hw;
        // The flag is claimed only after the hardware and backend kind match. It is shared by both
        // wrappers, so at most one replay is ever scheduled per process.
        if (hw == null || FanCurveBackendFactory.Resolve(hw) != kind || Interlocked.Exchange(ref _scheduled, 1) != 0) return;
        string modeId = PerfModeStore.ActiveModeId;
        var saved = PerfModeStore.LoadSettings(modeId);
        // Each duty array needs at least two points, otherwise the replay is skipped.
        if (saved.FanCurveOn != true || saved.CpuFanDuty is not { Length: >= 2 } cpu || saved.GpuFanDuty is not { Length: >= 2 } gpu)
        {
            Logger.WriteLine($"[fan] 开机曲线重放（{kind}）：档 {modeId} 没有开启的曲线 ⇒ 跳过");
            return;
        }
        // This is fire-and-forget on the thread pool; failures only reach the log.
        _ = Task.Run(() =>
        {
            try
            {
                // 温度轴：先用保存的，没有才用现读的
                var load = FanCurveReader.Read(kind, hw, modeId);
                // The with copy keeps every other field of the read result and replaces only the
                // two temperature axes.
                var outcome = apply(modeId, cpu, gpu, load with { CpuTemps = saved.CpuCurveTemps ?? load.CpuTemps, GpuTemps = saved.GpuCurveTemps ?? load.GpuTemps });
                Logger.WriteLine($"[fan] 开机曲线重放（{kind}）：档 {modeId} ⇒ {outcome.Status} {outcome.Detail}");
            }
            catch (System.Exception ex)
            {
                Logger.WriteLine($"[fan] 开机曲线重放（{kind}）失败（已吞掉）：{ex.Message}");
            }
        });
    }
}
