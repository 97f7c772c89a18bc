using System;
using CalleVel;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

internal static partial class WpfBackend
{
    /// <summary>后端风扇信息超过这个时长未刷新即视为过期，不再显示 Duty%。</summary>
    internal const int FanInfoMaxAgeMs = 5000;

    private static readonly object FanRpmGate = new();
    private static long _fanRpmTick;
    /// <summary>
    /// -1 means no reading. The tick starts at 0 so the first call always reads.
    /// </summary>
    private static (int Cpu, int Gpu) _fanRpm = (-1, -1);

    internal static int BatteryPercent => HwOrProgram?.BatteryPercent ?? -1;
    internal static int CpuTemp => HwOrProgram?.CpuTemp ?? 0;
    internal static int GpuTemp => HwOrProgram?.GpuTemp ?? 0;
    /// <summary>本地采样循环最近一次的内存占用（未开采样时为 0，调用方再即时读一次）。</summary>
    internal static int RamUsage => HardwareControl.ramUsage;
    /// <summary>
    /// Megabytes to gigabytes, for example 8192 → 8.0.
    /// </summary>
    internal static double RamUsedGb => HardwareControl.ramUsedMb / 1024.0;
    /// <summary>独显显存已用（NVML 即时读）；读不到为 -1。</summary>
    internal static int VramUsedMb => NvmlHelper.GetMemoryInfo() is { } mem ? (int)mem.UsedMb : -1;

    internal static int CpuFanRpm => FanRpm().Cpu;
    internal static int GpuFanRpm => FanRpm().Gpu;

    /// <summary>按本机风扇链路读转速（1 秒内复用上次读数）；读不到为 -1。</summary>
    private static (int Cpu, int Gpu) FanRpm()
    {
        var hw = HwOrProgram;
        // No backend returns -1 without touching the cache.
        if (hw == null) return (-1, -1);
        lock (FanRpmGate)
        {
            // The CPU and GPU getters share one read per second. CpuFanRpm followed by GpuFanRpm
            // within 1000 ms reads the hardware once.
            if (Environment.TickCount64 - _fanRpmTick < 1000) return _fanRpm;
            // The timestamp is set before reading, so a failed read (-1, -1) is also reused for a
            // second.
            _fanRpmTick = Environment.TickCount64;
            return _fanRpm = FanChannel.TryReadSpeeds(hw, out int cpu, out int gpu) ? (cpu, gpu) : (-1, -1);
        }
    }

    /// <summary>有占空比读源（GCU 上报，或无界/NUC 的 EC 读数）才显示 Duty%；宝龙达与同方 EC 没有。</summary>
    internal static bool FanDutyVisible()
    {
        var hw = HwOrProgram;
        return hw != null && FanChannel.FamilyOf(hw) is FanChannel.Family.Gcu
            or FanChannel.Family.WujieTable or FanChannel.Family.NucUmiLocal;
    }

    internal static double? FanRingFractionFromDuty(int dutyPercent) => FanRingFraction.FromDuty(dutyPercent);

    internal static bool FanCurveSupported() => ResolveFanCurveSupport(FanCurveTarget.LegacyFanCurve);

    /// <summary>风扇曲线可用：功能门有定论按定论，否则按旧判据。</summary>
    internal static bool ResolveFanCurveSupport(bool legacyFanCurve) => SupportsFeature("FanCurve", legacyFanCurve);

    internal static bool FanSwitchSpeedEnabled => HwOrProgram?.FanSwitchSpeedEnabled == true;
    internal static int FanSwitchSpeed => HwOrProgram?.FanSwitchSpeed ?? 0;
    /// <summary>
    /// -1 bounds keep SupportsFanSwitchSpeed false without a backend.
    /// </summary>
    internal static int FanSwitchSpeedMinimum => HwOrProgram?.FanSwitchSpeedMinimum ?? -1;
    internal static int FanSwitchSpeedMaximum => HwOrProgram?.FanSwitchSpeedMaximum ?? -1;
    internal static bool SupportsFanSwitchSpeed => RangeAdjustable(FanSwitchSpeedMinimum, FanSwitchSpeedMaximum);

    /// <summary>电源来源标题：按本地采到的电源输入（圆口/Type-C/瓦数）；分辨不出时为 null。</summary>
    internal static string? ResolvePowerSourceHeadline(bool acOnline)
    {
        // On battery the headline is fixed. Otherwise the input is refreshed and a battery-kind
        // result gives null.
        if (!acOnline) return CalleVel.Properties.Strings.PowerSourceBattery;
        HardwareControl.RefreshPowerInput(false);
        return HardwareControl.PowerInput is { Kind: not PowerInputKind.Battery } input
            ? SettingsText.PowerSourceHeadline(input.Kind, input.AdapterWatts)
            : null;
    }
}
