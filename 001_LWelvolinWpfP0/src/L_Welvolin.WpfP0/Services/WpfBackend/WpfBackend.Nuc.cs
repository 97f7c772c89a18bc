using CalleVel;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;
using CalleVel.Mode;

namespace L_Welvolin.WpfP0.Services;

/// <summary>NUC/UMI 家族的本地 EC 通道（档位、风扇表、快捷开关、单区键盘、灯条、限充）。</summary>
internal static partial class WpfBackend
{
    /// <summary>极限狂暴标记：EC 里极限与狂暴是同一档，靠这个标记区分。</summary>
    private const string NucExtremeKey = "nuc_extreme_turbo";

    /// <summary>NUC 单区键盘的灯效速度档数（Manual 轮播间隔 1–10 秒）。</summary>
    internal const int NucKbdSpeedLevels = 10;

    /// <summary>切 NUC 档位：平衡/狂暴/静音直写 EC 档位寄存器并换对应默认风扇表；极限按狂暴写并记标记；自定义下发当前自定义档。</summary>
    internal static bool NucApplyMode(int mode, out string detail)
    {
        // Custom applies the last remembered custom profile, falling back to "custom1" when none
        // was stored.
        if (mode == PerfMode.Custom)
        {
            bool custom;
            (custom, detail) = NucPerfApplier.ApplyCustom(HwOrProgram, ModeSettings.Load(PerfModeStore.LastCustomId ?? "custom1"));
            return custom;
        }
        bool extreme = mode == PerfMode.NucExtremeTurbo;
        // Extreme goes to the EC as Turbo. The fan table call still receives the unmapped mode.
        bool ok = NucPerformanceMode.TryApplyMode(extreme ? PerfMode.Turbo : mode, out detail);
        // The fan table is written even if the mode write failed, and both must succeed for true.
        bool fan = NucFanTable.TryApplyDefaultMode(mode, out string fanDetail);
        detail += " · " + fanDetail;
        // The extreme marker follows only a successful mode write. A fan table failure does not
        // undo it.
        if (ok)
        {
            if (extreme) AppConfig.Set(NucExtremeKey, 1);
            else AppConfig.Remove(NucExtremeKey);
            AppConfig.Flush();
        }
        return ok && fan;
    }

    internal static bool NucReadMode(out int mode) => NucPerformanceMode.TryReadVisualMode(out mode);

    internal static bool NucExtremeActive => AppConfig.Is(NucExtremeKey);

    internal static void NucClearExtremeMarker()
    {
        // Skips the config flush when there is nothing to remove.
        if (!AppConfig.Exists(NucExtremeKey)) return;
        AppConfig.Remove(NucExtremeKey);
        AppConfig.Flush();
    }

    internal static bool NucPerformanceModeTryApplyCustom(int? pl1, int? pl2, int? pl4, int? tcc, out string detail) =>
        NucPerformanceMode.TryApplyCustom(pl1, pl2, pl4, tcc, out detail);

    internal static bool NucGpuModeSupported(WelvolinHw? hw) => NucUmiCapabilityMap.IsSupported(hw, NucUmiOperation.GpuMode);

    internal static bool NucSetBatteryPercent(int percent, out string detail) => NucBatteryMode.TrySetPercent(percent, out detail);

    // ---- 风扇表 ----

    internal static bool NucFanRestoreDefault(out string detail) => NucFanTable.TryRestoreDefault(out detail);

    internal static bool NucFanTableTryApply(byte[] cpuTemps, int[] cpuDuties, byte[] gpuTemps, int[] gpuDuties, out string detail) =>
        NucFanTable.TryApply(cpuTemps, cpuDuties, gpuTemps, gpuDuties, out detail);

    internal static bool NucFanTableTrySetFanIsolated(bool enabled, out string detail) => NucFanTable.TrySetFanIsolated(enabled, out detail);

    internal static bool NucFanTableTrySetFanRamp(bool enabled, int speedMs, out string detail) => NucFanTable.TrySetFanRamp(enabled, speedMs, out detail);

    // ---- 快捷开关 ----

    internal static void NucSyncQuickSwitches(WelvolinHw? hw) => NucQuickSwitches.Sync(hw);

    internal static bool NucReadFnLock(out bool on)
    {
        on = false;
        if (HwOrProgram is not { } hw) return false;
        // Syncs from the EC first so the value is fresh. False when there is no backend or no
        // "fnkey" entry.
        NucQuickSwitches.Sync(hw);
        return hw.QuickSwitches.TryGetValue("fnkey", out on);
    }

    // ---- 单区键盘 / 灯条 ----

    internal static bool NucKbdIsSingleZone() => NucKeyboardLighting.IsSingleZone();

    internal static bool NucKbdTryReadBrightness(out int level) => NucKeyboardLighting.TryReadBrightness(out level);

    /// <summary>单区键盘下发；Manual 由 NucKeyboardLighting 按速度（秒）轮播预设色，单区只有一个颜色通道，多色表不下发。</summary>
    internal static void NucKbdApply(string effect, bool on, int level, int speed, int colorArgb, int[] manualColors) =>
        NucKeyboardLighting.Apply(effect, on, level, speed, colorArgb);

    internal static bool NucLightbarSetPower(bool on) => UmiLightbar.SetPower(on);

    internal static bool NucLightbarSetEffect(string effect, System.Drawing.Color color, int level) => UmiLightbar.SetEffect(effect, color, level);
}
