/*
 * Thin entry points that forward custom performance and fan settings to NucPerfApplier and
 * WpfBackend, passing back their success flag and detail text.
 */
using CalleVel.Hardware;
using CalleVel.Mode;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// 性能参数与风扇设置的下发入口。
    /// </summary>
    internal static class NucPerfApplyService
    {
        /// <summary>
        /// 「自定义」档下发：交给 <see cref="NucPerfApplier"/>。
        /// </summary>
        internal static (bool Ok, string Detail) ApplyCustom(
            WelvolinHw? hw, PerfModeSettings? edited)
        {
            return NucPerfApplier.ApplyCustom(hw, edited);
        }

        /// <summary>风扇升速开关与速度。</summary>
        internal static bool ApplyFanRamp(bool enabled, int speedMs, out string detail)
        {
            return WpfBackend.NucFanTableTrySetFanRamp(enabled, speedMs, out detail);
        }

        /// <summary>自定义风扇：写温度曲线后再开启 isolated。</summary>
        internal static bool ApplyFanCurve(int[] cpu, int[] gpu, out string curveDetail, out string isolatedDetail)
        {
            // Both writes are always attempted, because the curve result is stored before the
            // isolated call runs, and the method reports true only when both succeed. The CPU and
            // GPU arrays are paired with the fixed temperature points from FanCurveDefaultView.
            bool curve = WpfBackend.NucFanTableTryApply(
                FanCurveDefaultView.CpuTemperatures, cpu,
                FanCurveDefaultView.GpuTemperatures, gpu,
                out curveDetail);
            bool iso = WpfBackend.NucFanTableTrySetFanIsolated(true, out isolatedDetail);
            return curve && iso;
        }

        /// <summary>性能参数「自定义」档：PL1/PL2/PL4/TCC 写入。</summary>
        internal static bool ApplyCpuCustom(int? pl1, int? pl2, int? pl4, int? tcc, out string detail)
        {
            return WpfBackend.NucPerformanceModeTryApplyCustom(pl1, pl2, pl4, tcc, out detail);
        }
    }
}
