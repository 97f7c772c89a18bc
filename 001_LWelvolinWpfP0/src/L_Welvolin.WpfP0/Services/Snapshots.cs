namespace L_Welvolin.WpfP0.Services;

/// <summary>一次传感器读数（温度 ℃、占用 %、频率 MHz、风扇 rpm/Duty%、功耗 W）；-1/null = 读不到。</summary>
internal sealed record SensorSnapshot
{
    /// <summary>
    /// Empty has HardwareAvailable false, every int reading at -1 and every nullable reading null,
    /// so it renders as "no data".
    /// </summary>
    internal static SensorSnapshot Empty { get; } = new();

    public bool HardwareAvailable { get; init; }
    public int CpuTempC { get; init; } = -1;
    public int CpuUsagePercent { get; init; } = -1;
    public int CpuFrequencyMhz { get; init; } = -1;
    public double? CpuPowerWatts { get; init; }
    public int CpuFanRpm { get; init; } = -1;
    public int CpuFanDutyPercent { get; init; } = -1;
    public int GpuTempC { get; init; } = -1;
    public int GpuUsagePercent { get; init; } = -1;
    public int GpuCoreFrequencyMhz { get; init; } = -1;
    public int? GpuMemoryClockMhz { get; init; }
    public double? GpuPowerWatts { get; init; }
    public int GpuFanRpm { get; init; } = -1;
    public int GpuFanDutyPercent { get; init; } = -1;
    /// <summary>本机风扇满转 rpm（换算 rpm→% 用）；未知为 0。</summary>
    public int FanRpmMaxForPercent { get; init; }
}

/// <summary>电池读数：后端在线、电量 %、保护档位、循环次数、容量文本、异常、外接电源在线、充电中。</summary>
internal sealed record BatterySnapshot(
    bool Available, int Percent, int ProtectionMode, int CycleCount, string CapacityText,
    bool Abnormal, bool ExternalPower, bool Charging)
{
    /// <summary>
    /// Empty uses -1 for ProtectionMode and CycleCount and 0 for Percent, with Available false.
    /// </summary>
    internal static BatterySnapshot Empty { get; } = new(false, 0, -1, -1, "", false, false, false);
}
