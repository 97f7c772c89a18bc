using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

internal static partial class WpfBackend
{
    // 后端上报的功耗墙 / 温度墙当前值与可调范围；无后端时当前值为 0、范围为 -1（界面保持原范围）。
    internal static int Pl1 => HwOrProgram?.Pl1 ?? 0;
    internal static int Pl1Minimum => HwOrProgram?.Pl1Minimum ?? -1;
    internal static int Pl1Maximum => HwOrProgram?.Pl1Maximum ?? -1;
    internal static int Pl2 => HwOrProgram?.Pl2 ?? 0;
    internal static int Pl2Minimum => HwOrProgram?.Pl2Minimum ?? -1;
    internal static int Pl2Maximum => HwOrProgram?.Pl2Maximum ?? -1;
    internal static int Pl4 => HwOrProgram?.Pl4 ?? 0;
    internal static int Pl4Minimum => HwOrProgram?.Pl4Minimum ?? -1;
    internal static int Pl4Maximum => HwOrProgram?.Pl4Maximum ?? -1;
    internal static bool TccSwitch => HwOrProgram?.TccSwitch == true;
    internal static int TccTarget => HwOrProgram?.TccTarget ?? 0;
    internal static int TccMinimum => HwOrProgram?.TccMinimum ?? -1;
    internal static int TccMaximum => HwOrProgram?.TccMaximum ?? -1;

    internal static bool Pl1Adjustable => RangeAdjustable(Pl1Minimum, Pl1Maximum);
    internal static bool Pl2Adjustable => RangeAdjustable(Pl2Minimum, Pl2Maximum);
    internal static bool Pl4Adjustable => RangeAdjustable(Pl4Minimum, Pl4Maximum);
    internal static bool TccAdjustable => RangeAdjustable(TccMinimum, TccMaximum);

    /// <summary>后端给出了有效范围（下限不小于 0 且上限大于下限）才算可调。</summary>
    internal static bool RangeAdjustable(int minimum, int maximum) => minimum >= 0 && maximum > minimum;

    /// <summary>功耗字段按 AMD 口径（SPL/sPPT/fPPT）显示。</summary>
    internal static bool UsesAmdPowerFields() => HwOrProgram?.IsAmdPlatformForLimits == true;

    /// <summary>EC 模式：功耗/GPU 配置走本机 EC，不经 GCU。</summary>
    internal static bool LocalPowerConfig() => GcuEcExperimental.LocalPowerConfig;
}
