using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using CalleVel.Hardware;

namespace CalleVel;

/// <summary>
/// 本地传感器采样（不经 GCU）：CPU 温度（热区性能计数器）、GPU 温度/显存（NVML → ADL → Level Zero）、
/// 电池功率与电量（root\WMI BatteryStatus）、CPU 封装功耗（Energy Meter 的 RAPL 计数器，供功耗墙判定）。
/// 无界面消费者或熄屏时停采，恢复后续采。
/// </summary>
internal static class HardwareControl
{
    private const int SampleIntervalMs = 2000;

    internal static int cpuTemp;
    internal static int gpuTemp;
    internal static int? vramUsedMb;
    internal static int? vramUsage;
    internal static int ramUsage;
    internal static long ramUsedMb;
    /// <summary>电池功率（W）：充电为正，放电为负；读不到为 null。</summary>
    internal static decimal? batteryRate;
    internal static PowerInputSample? PowerInput;
    internal static readonly PowerWallTracker powerWall = new();

    private static readonly object Gate = new();
    private static Timer? _timer;
    private static bool _wanted;
    private static bool _displayOff;
    private static int _reading;
    private static PerformanceCounter? _packagePower;
    private static long _packagePowerRetryTick;
    private static long _batteryRateTick;
    private static long _powerInputTick;

    /// <summary>RAPL 封装功耗计数器不可用（未开采样或初始化失败，稍后重试）。</summary>
    internal static bool LocalPowerSamplingUnavailable => Volatile.Read(ref _packagePower) == null;

    internal static void EnableLocalMonitoring()
    {
        lock (Gate)
        {
            _wanted = true;
            // With the display off, only the intent is recorded. The display-on handler starts the
            // timer later.
            if (_displayOff || _timer != null) return;
            _timer = new Timer(_ => ReadSensors(), null, 0, SampleIntervalMs);
        }
        Logger.WriteLine("[sensor] 本地传感器采样已启用");
    }

    internal static void DisableLocalMonitoring()
    {
        lock (Gate)
        {
            _wanted = false;
            if (!StopTimer()) return;
        }
        Logger.WriteLine("[sensor] 本地传感器采样已停止");
    }

    /// <summary>熄屏：停采并让 NVML 暂停，避免唤醒独显；不改变“想要采样”的意图。</summary>
    internal static void SuspendLocalSamplingForDisplayOff()
    {
        lock (Gate)
        {
            _displayOff = true;
            // Leaves _wanted alone so that display-on restores the previous state.
            StopTimer();
        }
        NvmlHelper.SuspendForDisplayOff();
        Logger.WriteLine("[sensor] 熄屏 ⇒ 暂停本地采样");
    }

    internal static void ResumeLocalSamplingAfterDisplayOn()
    {
        // NVML resumes before the timer starts, because the due time of 0 fires the first sample
        // at once.
        NvmlHelper.ResumeForDisplayOn();
        lock (Gate)
        {
            _displayOff = false;
            if (!_wanted || _timer != null) return;
            _timer = new Timer(_ => ReadSensors(), null, 0, SampleIntervalMs);
        }
        Logger.WriteLine("[sensor] 亮屏 ⇒ 恢复本地采样");
    }

    private static bool StopTimer()
    {
        if (_timer == null) return false;
        _timer.Dispose();
        _timer = null;
        return true;
    }

    /// <summary>悬浮窗取数前补一次即时采样。</summary>
    internal static void ReadSensorsOverlay() => ReadSensors();

    private static void ReadSensors()
    {
        // Drops the call when a sample is already running, whether from an overlapping timer tick
        // or the overlay's on-demand read, instead of waiting for it.
        if (Interlocked.Exchange(ref _reading, 1) != 0) return;
        try
        {
            cpuTemp = ReadCpuTemperature();
            // RAM fields keep their last values when the call fails.
            if (TryGetLocalRam(out int percent, out long usedMb)) (ramUsage, ramUsedMb) = (percent, usedMb);
            ReadGpu();
            SampleLocalPower();
        }
        catch (Exception ex) { Logger.WriteLineThrottled("sensor-read", "[sensor] 本地采样失败：" + ex.Message, 60000); }
        finally { Interlocked.Exchange(ref _reading, 0); }
    }

    private static int ReadCpuTemperature()
    {
        int max = 0;
        foreach (var zone in Query(@"root\CIMV2", "SELECT Temperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation"))
        {
            // The counter reports Kelvin: 318 becomes 45 °C. Readings outside 1..129 °C are
            // ignored, and 0 is returned when no zone qualifies.
            int celsius = Convert.ToInt32(zone["Temperature"]) - 273;
            if (celsius is > 0 and < 130) max = Math.Max(max, celsius);
        }
        return max;
    }

    private static void ReadGpu()
    {
        if (NvmlHelper.GetGpuTemperature() is { } nvTemp)
        {
            gpuTemp = (int)Math.Round(nvTemp);
            if (NvmlHelper.GetMemoryInfo() is { } mem && mem.TotalMb > 0)
            {
                vramUsedMb = (int)mem.UsedMb;
                // 2048 MB used of 8192 gives 25.
                vramUsage = (int)Math.Round(mem.UsedMb * 100.0 / mem.TotalMb);
            }
            return;
        }
        if (AdlPowerReader.TryReadTelemetry(out _, out _, out _, out int usedMb, out int amdTemp))
        {
            gpuTemp = Math.Max(0, amdTemp);
            // A negative value means unknown and is stored as null.
            vramUsedMb = usedMb >= 0 ? usedMb : null;
            return;
        }
        gpuTemp = IntelLevelZeroTelemetry.TryRead(out _, out _, out double? intelTemp, out _) && intelTemp is { } t
            ? (int)Math.Round(t)
            : 0;
    }

    /// <summary>采一次 CPU 封装功耗（喂给功耗墙判定）并刷新电池功率。</summary>
    internal static void SampleLocalPower()
    {
        // Forced, so each sample refreshes the battery rate even inside the 2 s window.
        RefreshBatteryRate(true);
        var counter = Volatile.Read(ref _packagePower);
        if (counter == null)
        {
            if (Environment.TickCount64 < Interlocked.Read(ref _packagePowerRetryTick)) return;
            try
            {
                counter = new PerformanceCounter("Energy Meter", "Power", "RAPL_Package0_PKG", readOnly: true);
                // Primes the rate counter, whose first NextValue has no earlier sample to compare
                // against. Only a counter that survives this call is published.
                counter.NextValue();
                Volatile.Write(ref _packagePower, counter);
            }
            catch (Exception ex)
            {
                // Until this tick, samples skip the power read and LocalPowerSamplingUnavailable
                // stays true.
                Interlocked.Exchange(ref _packagePowerRetryTick, Environment.TickCount64 + 60_000);
                Logger.WriteLineThrottled("sensor-rapl", "[sensor] RAPL 封装功耗计数器不可用（60 秒后重试）：" + ex.Message, 300000);
                return;
            }
        }
        try
        {
            // Divides milliwatts by 1000, so 15000 becomes 15.0 W.
            powerWall.Add(DateTime.Now, counter.NextValue() / 1000.0);   // 计数器单位 mW
        }
        catch
        {
            // Discards the broken counter with no retry delay, so the next sample tries to create
            // it again.
            Volatile.Write(ref _packagePower, null);
            counter.Dispose();
        }
    }

    /// <summary>root\WMI BatteryStatus 的充/放电速率（mW）→ W；非强制时 2 秒内不重复查询。</summary>
    internal static void RefreshBatteryRate(bool force)
    {
        if (!force && Environment.TickCount64 - Interlocked.Read(ref _batteryRateTick) < 2000) return;
        // The stamp is taken before the query, so a failed query is also throttled for 2 s.
        Interlocked.Exchange(ref _batteryRateTick, Environment.TickCount64);
        decimal? rate = null;
        // With several batteries the last row wins. With no rows the rate stays null.
        foreach (var status in Query(@"root\WMI", "SELECT ChargeRate, DischargeRate, Charging, Discharging FROM BatteryStatus"))
        {
            // A DischargeRate of 12500 mW gives -12.5 W.
            if (status["Charging"] is true) rate = Convert.ToInt32(status["ChargeRate"]) / 1000m;
            else if (status["Discharging"] is true) rate = -Convert.ToInt32(status["DischargeRate"]) / 1000m;
            else rate = 0m;
        }
        batteryRate = rate;
    }

    /// <summary>电源输入：离电记为电池；接外电时本地分辨不出圆口/Type-C，置空由界面显示“外接电源”。</summary>
    internal static void RefreshPowerInput(bool force)
    {
        if (!force && Environment.TickCount64 - Interlocked.Read(ref _powerInputTick) < 4000) return;
        Interlocked.Exchange(ref _powerInputTick, Environment.TickCount64);
        // ACLineStatus 0 means offline. Online, unknown or a failed call all give null.
        PowerInput = GetSystemPowerStatus(out var status) && status.ACLineStatus == 0
            ? new PowerInputSample(PowerInputKind.Battery, null)
            : null;
    }

    /// <summary>电池剩余电量百分比（RemainingCapacity / FullChargedCapacity）；读不到返回 -1。</summary>
    internal static int GetBatteryChargePercentage()
    {
        try
        {
            long remaining = 0, full = 0;
            foreach (var s in Query(@"root\WMI", "SELECT RemainingCapacity FROM BatteryStatus"))
                remaining += Convert.ToInt64(s["RemainingCapacity"]);
            foreach (var s in Query(@"root\WMI", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
                full += Convert.ToInt64(s["FullChargedCapacity"]);
            // Capacities are summed across batteries: 30000 of 60000 gives 50.
            return full > 0 ? (int)Math.Clamp(Math.Round(remaining * 100.0 / full), 0, 100) : -1;
        }
        catch { return -1; }
    }

    /// <summary>本机内存占用（GlobalMemoryStatusEx）：百分比与已用 MB。</summary>
    internal static bool TryGetLocalRam(out int percent, out long usedMb)
    {
        // GlobalMemoryStatusEx requires Length to be set before the call.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        percent = 0;
        usedMb = 0;
        if (!GlobalMemoryStatusEx(ref status) || status.TotalPhys == 0) return false;
        percent = (int)status.MemoryLoad;
        // 16 GiB total with 6 GiB available gives 10240 MB.
        usedMb = (long)((status.TotalPhys - status.AvailPhys) / (1024 * 1024));
        return true;
    }

    private static List<ManagementBaseObject> Query(string scope, string wql)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, wql);
            return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch (Exception ex)
        {
            // The key includes the query text, so each failing query is throttled on its own.
            // Callers just see no rows.
            Logger.WriteLineThrottled("sensor-wmi:" + wql, "[sensor] WMI 查询失败（" + wql + "）：" + ex.Message, 300000);
            return [];
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
