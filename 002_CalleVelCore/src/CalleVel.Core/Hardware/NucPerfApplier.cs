namespace CalleVel.Hardware;

using CalleVel.Mode;

internal static class NucPerfApplier
{
    internal static (bool Ok, string Detail) ApplyCustom(WelvolinHw? hw, PerfModeSettings edited)
    {
        if (hw == null) return (false, "硬件不可用");
        bool g = NucGpuPower.TryApply(
            edited.GpuTgp ?? 0,
            edited.GpuDynamicBoostOn ?? false,
            edited.GpuDynamicBoost ?? 0,
            edited.GpuOverclockOn == true ? edited.GpuCoreOffset : null,
            edited.GpuOverclockOn == true ? edited.GpuMemoryOffset : null,
            out string gd,
            true);
        bool p = NucPerformanceMode.TryApplyCustom(edited.Pl1, edited.Pl2, edited.Pl4, edited.TccOn == true ? edited.TccTarget : null, out string pd);
        bool fs = NucFanTable.TrySetFanRamp(edited.FanSwitchSpeedOn == true, edited.FanSwitchSpeedMs ?? 300, out string fd);
        bool fi = NucFanTable.TrySetFanIsolated(edited.FanCurveOn != false && (edited.CpuFanDuty != null || edited.GpuFanDuty != null), out string id);
        bool gpuSet = edited.GpuTgp > 0 || edited.GpuDynamicBoostOn == true || edited.GpuOverclockOn == true;
        bool ok = p && fs && fi && (g || !gpuSet);
        string detail = $"{pd} {fd} {id} {gd}";
        return (ok, detail);
    }
}
