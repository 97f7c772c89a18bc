namespace CalleVel.Mode;

internal enum PerfApplyStepKind
{
    SwitchFirmwareSlot,
    SwitchWuJieVgMode,
    WriteFirmwareField,
    ApplyGpuOverclock,
    ApplyPowerPlan,
    ApplyPowerOverlay,
    ApplyCpuBoost,
    ApplyProcessorMaxFreq,
    ApplyRefreshRate,
}

/// <summary>系统项步骤下发后立即回读的口径：就是 <see cref="ModeSystemSnapshot.Field"/> 的同一组系统项。</summary>
internal static class PerfApplyVerify
{
    internal const ModeSystemSnapshot.Field PowerPlan = ModeSystemSnapshot.Field.PowerPlan;
    internal const ModeSystemSnapshot.Field PowerOverlay = ModeSystemSnapshot.Field.PowerOverlay;
    internal const ModeSystemSnapshot.Field CpuBoost = ModeSystemSnapshot.Field.CpuBoost;
    internal const ModeSystemSnapshot.Field ProcessorMaxFreq = ModeSystemSnapshot.Field.ProcessorMaxFreq;
    internal const ModeSystemSnapshot.Field RefreshRate = ModeSystemSnapshot.Field.RefreshHz;
}

internal enum PerfApplyResult
{
    /// <summary>回读与目标一致。</summary>
    Confirmed,
    /// <summary>已下发，暂时确认不了（等延迟回读）。</summary>
    Sent,
    /// <summary>期限内一直读不到一致：可能没生效。</summary>
    Stale,
    Failed,
}

/// <summary>
/// 一个下发步骤。Number：切档 = 固件视觉档、系统项 = 目标值（处理器最大频率 = 插电值）；
/// On：切到狂暴档时是否为静音狂暴；Extra：切档 = [自定义槽]、处理器最大频率 = [电池值]；
/// Verify：系统项的回读口径（null = 无即时回读）。
/// </summary>
internal sealed record PerfApplyStep(
    PerfApplyStepKind Kind,
    string? WireKey,
    string? Value,
    int Number,
    bool On,
    int[]? Extra,
    ModeSystemSnapshot.Field? Verify,
    (int Core, int Memory)? GpuOffsets);

internal sealed record PerfApplyStepOutcome(PerfApplyStep Step, PerfApplyResult Result, string Detail);

internal sealed record PerfApplyOutcome
{
    public string ModeId { get; init; } = "";
    public IReadOnlyList<PerfApplyStepOutcome> Steps { get; init; } = Array.Empty<PerfApplyStepOutcome>();
    /// <summary>固件已切到该模式（活动档已登记）。</summary>
    public bool ModeSwitched { get; init; }
    /// <summary>延迟回读改写过结果。</summary>
    public bool LazyUpgrade { get; init; }
    public bool AnyFailed => Steps.Any(s => s.Result == PerfApplyResult.Failed);
}

/// <summary>GCU 上报的当前档位实时值；null = 没收到该项。</summary>
internal sealed record PerfLiveSnapshot
{
    public int? Pl1 { get; init; }
    public int? Pl2 { get; init; }
    public int? Pl4 { get; init; }
    public bool? TccOn { get; init; }
    public int? TccTarget { get; init; }
    public int? GpuTgp { get; init; }
    public bool? GpuDynamicBoostOn { get; init; }
    public int? GpuDynamicBoost { get; init; }
    public bool? FanSwitchSpeedOn { get; init; }
    public int? FanSwitchSpeedMs { get; init; }
    public bool? GpuOverclockOn { get; init; }
    public int? GpuCoreOffset { get; init; }
    public int? GpuMemoryOffset { get; init; }
}
