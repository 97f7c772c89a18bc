using System;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

internal static partial class WpfBackend
{
    // 功耗墙 / 温度墙：当前值先取 GCU 上报，EC 自定义功耗组兜底；无值为 0。
    internal static int Pl1 => PlValue(hw => hw.Pl1, 0);
    /// <summary>
    /// The index picks the EC custom group slot: 0 PL1, 1 PL2, 2 PL4.
    /// </summary>
    internal static int Pl2 => PlValue(hw => hw.Pl2, 1);
    internal static int Pl4 => PlValue(hw => hw.Pl4, 2);
    internal static int TccTarget => HwOrProgram?.TccTarget ?? 0;
    /// <summary>
    /// On Obtaza the temperature wall counts as on whenever a target above Unset is set, even if
    /// the switch flag is off.
    /// </summary>
    internal static bool TccSwitch => HwOrProgram is { } hw
        && (hw.TccSwitch || hw.UsesObtaza && hw.TccTarget > ObtazaProfile.Unset);

    // 可调范围：GCU 上报 → 宝龙达固定范围 → 声明表的 EC 自定义功耗组；都没有为 -1（界面保持原范围）。
    internal static int Pl1Minimum => LimitRange(hw => hw.Pl1Minimum, ObtazaProfile.PlMinWatts, () => EcPlCustom.Minimum);
    internal static int Pl1Maximum => LimitRange(hw => hw.Pl1Maximum, ObtazaProfile.Pl1MaxWatts, () => EcPlCustom.MaxPl1);
    internal static int Pl2Minimum => LimitRange(hw => hw.Pl2Minimum, ObtazaProfile.PlMinWatts, () => EcPlCustom.Minimum);
    internal static int Pl2Maximum => LimitRange(hw => hw.Pl2Maximum, ObtazaProfile.Pl2MaxWatts, () => EcPlCustom.MaxPl2);
    /// <summary>
    /// PL4 has no Obtaza fixed range, so -1 there leaves it not adjustable.
    /// </summary>
    internal static int Pl4Minimum => LimitRange(hw => hw.Pl4Minimum, -1, () => EcPlCustom.Minimum);
    internal static int Pl4Maximum => LimitRange(hw => hw.Pl4Maximum, -1, () => EcPlCustom.MaxPl4);
    /// <summary>
    /// TCC has no EC custom-group fallback.
    /// </summary>
    internal static int TccMinimum => LimitRange(hw => hw.TccMinimum, ObtazaProfile.TccMinCelsius, null);
    internal static int TccMaximum => LimitRange(hw => hw.TccMaximum, ObtazaProfile.TccMaxCelsius, null);

    internal static bool Pl1Adjustable => RangeAdjustable(Pl1Minimum, Pl1Maximum);
    internal static bool Pl2Adjustable => RangeAdjustable(Pl2Minimum, Pl2Maximum);
    internal static bool Pl4Adjustable => RangeAdjustable(Pl4Minimum, Pl4Maximum);
    internal static bool TccAdjustable => RangeAdjustable(TccMinimum, TccMaximum);

    /// <summary>后端给出了有效范围（下限不小于 0 且上限大于下限）才算可调。</summary>
    internal static bool RangeAdjustable(int minimum, int maximum) => minimum >= 0 && maximum > minimum;

    private static int PlValue(Func<WelvolinHw, int> reported, int index)
    {
        var hw = HwOrProgram;
        if (hw == null) return 0;
        // Only a positive reported value wins. Zero or negative falls through to the EC custom
        // group.
        if (reported(hw) is > 0 and var watts) return watts;
        // 0 when the EC custom group is not in use or the read fails.
        if (!EcPlCustom.InUse || !EcPlCustom.TryRead(out int pl1, out int pl2, out int pl4)) return 0;
        return index switch { 0 => pl1, 1 => pl2, _ => pl4 };
    }

    private static int LimitRange(Func<WelvolinHw, int> reported, int obtaza, Func<int>? ecCustom)
    {
        var hw = HwOrProgram;
        if (hw == null) return -1;
        // Any value ≥ 0 counts as reported, including 0. Negative means unreported. A reported min
        // 0 and max 0 still yields not adjustable.
        if (reported(hw) is >= 0 and var value) return value;
        if (hw.UsesObtaza) return obtaza;
        return ecCustom != null && EcPlCustom.InUse ? ecCustom() : -1;
    }

    /// <summary>功耗字段按 AMD 口径（SPL/sPPT/fPPT）显示。</summary>
    internal static bool UsesAmdPowerFields() => HwOrProgram?.UsesAmdPowerFields == true;

    /// <summary>EC 模式：功耗/GPU 配置走本机 EC，不经 GCU。</summary>
    internal static bool LocalPowerConfig() => GcuEcExperimental.LocalPowerConfig;
}
