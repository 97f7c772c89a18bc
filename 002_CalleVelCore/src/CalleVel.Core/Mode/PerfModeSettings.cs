using System.Globalization;

namespace CalleVel.Mode;

/// <summary>一个性能模式的编辑参数；null = 该项不改（沿用固件/系统当前值）。</summary>
internal sealed record PerfModeSettings
{
    internal static PerfModeSettings Default { get; } = new();

    public int? Pl1 { get; init; }
    public int? Pl2 { get; init; }
    public int? Pl4 { get; init; }
    public bool? TccOn { get; init; }
    public int? TccTarget { get; init; }
    public int? GpuTgp { get; init; }
    public bool? GpuDynamicBoostOn { get; init; }
    public int? GpuDynamicBoost { get; init; }
    public bool? GpuOverclockOn { get; init; }
    public int? GpuCoreOffset { get; init; }
    public int? GpuMemoryOffset { get; init; }
    public bool? FanSwitchSpeedOn { get; init; }
    public int? FanSwitchSpeedMs { get; init; }
    public bool? FanBoost { get; init; }
    public bool? FanCurveOn { get; init; }
    public int[]? CpuFanDuty { get; init; }
    public int[]? GpuFanDuty { get; init; }
    public byte[]? CpuCurveTemps { get; init; }
    public byte[]? GpuCurveTemps { get; init; }
    public string? PowerPlanGuid { get; init; }
    public int? WindowsPowerMode { get; init; }
    public int? CpuBoost { get; init; }
    public int? RefreshHz { get; init; }
    public int? ProcessorMaxFreqAc { get; init; }
    public int? ProcessorMaxFreqDc { get; init; }
    public int? GpuPowerLimitW { get; init; }
    public int? StapmTimeSeconds { get; init; }
    public int? SmuSlowLimit { get; init; }
    public int? SmuSlowTimeSeconds { get; init; }
    public int? SmuFastTimeSeconds { get; init; }

    /// <summary>从未编辑过（全部沿用默认）。</summary>
    internal bool IsUntouched => Equals(Default);

    /// <summary>带固件槽字段 ⇒ 只能经固件自定义槽下发。</summary>
    internal bool NeedsFirmwareSlot => FirmwareFields().Count > 0;

    /// <summary>固件槽字段：GCU 自定义详情键 → 值（开关写 1/0），按下发顺序。</summary>
    internal IReadOnlyList<(string Key, int Value)> FirmwareFields()
    {
        var fields = new List<(string Key, int Value)>(13);
        void Add(string key, int? value)
        {
            if (value is int v) fields.Add((key, v));
        }
        static int? Bit(bool? on) => on is bool b ? (b ? 1 : 0) : null;
        Add("PL1", Pl1);
        Add("PL2", Pl2);
        Add("PL4", Pl4);
        Add("CpuTccOffsetSwitch", Bit(TccOn));
        Add("CpuTccOffset", TccTarget);
        Add("GpuConfigurableTGPTarget", GpuTgp);
        Add("GpuDynamicBoostSwitch", Bit(GpuDynamicBoostOn));
        Add("GpuDynamicBoost", GpuDynamicBoost);
        Add("FanSwitchSpeedEnabled", Bit(FanSwitchSpeedOn));
        Add("FanSwitchSpeed", FanSwitchSpeedMs);
        Add("OverClockingSwitch", Bit(GpuOverclockOn));
        Add("GpuCoreClockOffsetOC", GpuCoreOffset);
        Add("GpuMemoryClockOffsetOC", GpuMemoryOffset);
        return fields;
    }

    /// <summary>固件槽内容签名：槽里已是同一签名时切档不必重写。</summary>
    internal string FirmwareSignature()
        => string.Join(";", FirmwareFields().Select(f => f.Key + "=" + f.Value.ToString(CultureInfo.InvariantCulture)));
}

/// <summary>内置档不带固件槽字段（功耗墙/温度墙/GPU/风扇灵敏度）；风扇曲线与系统项保留。</summary>
internal static class BuiltInSlotFields
{
    internal static bool MustStrip(string modeId) => PerfModeDefinition.IsBuiltInId(modeId);

    internal static PerfModeSettings Strip(PerfModeSettings settings) => settings with
    {
        Pl1 = null,
        Pl2 = null,
        Pl4 = null,
        TccOn = null,
        TccTarget = null,
        GpuTgp = null,
        GpuDynamicBoostOn = null,
        GpuDynamicBoost = null,
        FanSwitchSpeedOn = null,
        FanSwitchSpeedMs = null,
        GpuOverclockOn = null,
        GpuCoreOffset = null,
        GpuMemoryOffset = null,
    };
}
