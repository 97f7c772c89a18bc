namespace CalleVel.Hardware;

/// <summary>
/// 性能/显示主题里界面门面（WpfBackend）还要读的字段：自定义详情的开关与数值（与固件槽同名的键），
/// 以及与 GpuConfigurableTGPMin/Max 同样命名的可调范围；未上报给 -1 / false。
/// </summary>
internal sealed partial class WelvolinHw
{
    internal int Pl1Minimum => Int(PerfTopic, "PL1Min");
    internal int Pl1Maximum => Int(PerfTopic, "PL1Max");
    internal int Pl2Minimum => Int(PerfTopic, "PL2Min");
    internal int Pl2Maximum => Int(PerfTopic, "PL2Max");
    internal int Pl4Minimum => Int(PerfTopic, "PL4Min");
    internal int Pl4Maximum => Int(PerfTopic, "PL4Max");
    internal bool TccSwitch => Bool(PerfTopic, "CpuTccOffsetSwitch");
    internal int TccMinimum => Int(PerfTopic, "CpuTccOffsetMin");
    internal int TccMaximum => Int(PerfTopic, "CpuTccOffsetMax");
    internal bool GpuDynamicBoostSwitch => Bool(PerfTopic, "GpuDynamicBoostSwitch");
    internal int GpuDynamicBoost => Int(PerfTopic, "GpuDynamicBoost");
    internal int GpuDynamicBoostMinimum => Int(PerfTopic, "GpuDynamicBoostMin");
    internal int GpuDynamicBoostMaximum => Int(PerfTopic, "GpuDynamicBoostMax");
    internal bool FanSwitchSpeedEnabled => Bool(PerfTopic, "FanSwitchSpeedEnabled");
    internal int FanSwitchSpeed => Int(PerfTopic, "FanSwitchSpeed");
    internal int FanSwitchSpeedMinimum => Int(PerfTopic, "FanSwitchSpeedMin");
    internal int FanSwitchSpeedMaximum => Int(PerfTopic, "FanSwitchSpeedMax");
    internal bool LocalDimming => Bool(DisplayTopic, "LocalDimming");
}
