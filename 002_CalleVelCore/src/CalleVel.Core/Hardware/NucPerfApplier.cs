/*
 * Applies an edited custom mode's GPU power, CPU power limits, fan ramp and fan isolation on the
 * NUC path and joins their detail texts.
 */
namespace CalleVel.Hardware;

using CalleVel.Mode;

internal static class NucPerfApplier
{
    internal static (bool Ok, string Detail) ApplyCustom(WelvolinHw? hw, PerfModeSettings edited)
    {
        if (hw == null) return (false, "硬件不可用");
        bool gpuOk = NucGpuPower.TryApply(
            edited.GpuTgp ?? 0,
            edited.GpuDynamicBoostOn ?? false,
            edited.GpuDynamicBoost ?? 0,
            edited.GpuOverclockOn == true ? edited.GpuCoreOffset : null,
            edited.GpuOverclockOn == true ? edited.GpuMemoryOffset : null,
            out string gpuDetail,
            true);
        bool perfOk = NucPerformanceMode.TryApplyCustom(edited.Pl1, edited.Pl2, edited.Pl4, edited.TccOn == true ? edited.TccTarget : null, out string perfDetail);
        bool rampOk = NucFanTable.TrySetFanRamp(edited.FanSwitchSpeedOn == true, edited.FanSwitchSpeedMs ?? 300, out string rampDetail);
        // Isolation is requested unless the curve flag is explicitly false, and only when at least
        // one duty curve exists.
        bool isolatedOk = NucFanTable.TrySetFanIsolated(edited.FanCurveOn != false && (edited.CpuFanDuty != null || edited.GpuFanDuty != null), out string isolatedDetail);
        // A GPU failure only counts when a GPU value was set, such as a TGP above 0; a null TGP
        // compares false here.
        bool gpuSet = edited.GpuTgp > 0 || edited.GpuDynamicBoostOn == true || edited.GpuOverclockOn == true;
        bool ok = perfOk && rampOk && isolatedOk && (gpuOk || !gpuSet);
        string detail = $"{perfDetail} {rampDetail} {isolatedDetail} {gpuDetail}";
        return (ok, detail);
    }
}
