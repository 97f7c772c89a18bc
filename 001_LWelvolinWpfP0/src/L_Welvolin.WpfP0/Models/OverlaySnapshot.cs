/*
 * Immutable value bundling one set of CPU, GPU, fan, memory and battery readings, compared field
 * by field as a record struct.
 */
namespace L_Welvolin.WpfP0;

/// <summary>
/// BatteryRateWatts alone is nullable, so a missing rate is null, not zero.
/// </summary>
public readonly record struct OverlaySnapshot(
    int CpuTemp,
    int CpuUsage,
    int CpuFrequency,
    int GpuTemp,
    int GpuUsage,
    int GpuCoreFreq,
    int GpuVramUsedMb,
    int GpuVramUsage,
    int CpuFanRpm,
    int GpuFanRpm,
    int CpuFanDuty,
    int GpuFanDuty,
    int RamUsage,
    double RamUsedGb,
    int BatteryPercent,
    bool AcOnline,
    bool Charging,
    float CpuPower,
    float GpuPower,
    decimal? BatteryRateWatts);
