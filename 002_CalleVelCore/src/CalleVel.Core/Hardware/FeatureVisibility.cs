using CalleVel.Hardware.Architecture;

namespace CalleVel.Hardware;

/// <summary>自定义模式窗口与主界面按机型显示的卡片/行：功能门判定优先，未覆盖时回落机型事实。</summary>
internal static class FeatureVisibility
{
    /// <summary>自定义档：GCU 在线、EC 模式或本地直连机型（NUC/UMI、无界 APU、宝龙达）才给入口。</summary>
    internal static bool CustomMode(WelvolinHw? hw, bool ecModeActive, bool gcuConnected)
        => hw != null && FeatureGate.ResolveSupportOrLegacy(FeatureId.PerformanceProfile, hw,
            gcuConnected || ecModeActive || hw.IsNucUmiFamily || hw.WujieSmuApu || hw.UsesObtaza);

    /// <summary>独显行（DB / TGP）：无界 APU 或读到独显缺席时隐藏。</summary>
    internal static bool DgpuRows(WelvolinHw? hw)
        => hw != null && !hw.WujieSmuApu && Gpu.GpuRouteProbe.ReadPresence() != Gpu.DgpuPresence.Absent;

    /// <summary>PL4 行只对 Intel 平台有意义。</summary>
    internal static bool Pl4Row(WelvolinHw? hw) => hw != null && CpuVendor.IsIntel;

    /// <summary>风扇卡：功能门判风扇曲线；未覆盖时看 NUC/UMI 矩阵、GCU 或宝龙达。</summary>
    internal static bool FanCard(WelvolinHw? hw)
        => hw != null && FeatureGate.ResolveSupportOrLegacy(FeatureId.FanCurve, hw,
            NucUmiCapabilityMap.IsSupported(hw, NucUmiOperation.FanCurve) || hw.IsGcuConnected || hw.UsesObtaza);
}
