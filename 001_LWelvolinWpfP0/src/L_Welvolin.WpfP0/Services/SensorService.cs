using System.Diagnostics;
using CalleVel;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 传感器读数：温度与风扇占空比取 GCU 上报，读不到用本地采样（<see cref="HardwareControl"/>）；
/// 风扇转速按本机风扇链路读；CPU 占用 / 频率取 Windows 性能计数器，GPU 取 NVML。
/// </summary>
internal sealed class SensorService : ISensorService
{
    private readonly BackendAccessor _backend;
    /// <summary>
    /// Counters are created on the first read and then reused. If construction throws, the field
    /// stays null and the next read retries.
    /// </summary>
    private PerformanceCounter? _cpuUtility;
    private PerformanceCounter? _cpuPerformance;
    private PerformanceCounter? _cpuBaseMhz;

    internal SensorService(BackendAccessor backend)
    {
        _backend = backend;
    }

    public SensorSnapshot Read()
    {
        var hw = _backend.Hw;
        // Without hardware, the empty snapshot is returned and neither the counters nor NVML are
        // touched.
        if (hw == null) return SensorSnapshot.Empty;
        // Duty is reported only when it is visible and the fan info is no older than
        // FanInfoMaxAgeMs. Otherwise it is -1.
        bool duty = WpfBackend.FanDutyVisible() && hw.IsFanInfoFresh(WpfBackend.FanInfoMaxAgeMs);
        ReadCpuCounters(out int usage, out int mhz);
        return new SensorSnapshot
        {
            HardwareAvailable = true,
            CpuTempC = Positive(hw.CpuTemp, HardwareControl.cpuTemp),
            CpuUsagePercent = usage,
            CpuFrequencyMhz = mhz,
            CpuFanRpm = WpfBackend.CpuFanRpm,
            CpuFanDutyPercent = duty ? hw.CpuFanDuty : -1,
            GpuTempC = Positive(hw.GpuTemp, HardwareControl.gpuTemp),
            GpuUsagePercent = NvmlHelper.GetGpuUtilization() ?? -1,
            GpuCoreFrequencyMhz = NvmlHelper.GetGpuClockMhz() is { } core ? (int)Math.Round(core) : -1,
            GpuMemoryClockMhz = NvmlHelper.GetGpuMemoryClockMhz() is { } memory ? (int)Math.Round(memory) : null,
            GpuPowerWatts = NvmlHelper.GetGpuPower(),
            GpuFanRpm = WpfBackend.GpuFanRpm,
            GpuFanDutyPercent = duty ? hw.GpuFanDuty : -1,
            FanRpmMaxForPercent = hw.FanRpmPercentDisplayMax,
        };
    }

    /// <summary>
    /// Returns the first positive of reported, then local, else -1. For example, (0, 55) gives 55
    /// and (-1, 0) gives -1.
    /// </summary>
    private static int Positive(int reported, int local) => reported > 0 ? reported : local > 0 ? local : -1;

    /// <summary>CPU 占用（% Processor Utility）与实时频率（基准频率 × % Processor Performance）；计数器不可用时为 -1。</summary>
    private void ReadCpuCounters(out int usage, out int mhz)
    {
        usage = mhz = -1;
        try
        {
            _cpuUtility ??= new PerformanceCounter("Processor Information", "% Processor Utility", "_Total", readOnly: true);
            _cpuPerformance ??= new PerformanceCounter("Processor Information", "% Processor Performance", "_Total", readOnly: true);
            _cpuBaseMhz ??= new PerformanceCounter("Processor Information", "Processor Frequency", "_Total", readOnly: true);
            // Rate counters give 0 on their first NextValue, so the first snapshot reads 0% and 0
            // MHz. Processor Utility can exceed 100, hence the cap.
            usage = (int)Math.Round(Math.Min(100, _cpuUtility.NextValue()));
            // For example, a base of 2400 MHz at 150% performance gives 3600 MHz.
            mhz = (int)Math.Round(_cpuBaseMhz.NextValue() * _cpuPerformance.NextValue() / 100);
        }
        catch (Exception ex)
        {
            // Logged under one throttle key with a 300000 ms interval. usage and mhz stay -1.
            Logger.WriteLineThrottled("sensor-cpu-counter", "[sensor] CPU 性能计数器不可用：" + ex.Message, 300000);
        }
    }
}
