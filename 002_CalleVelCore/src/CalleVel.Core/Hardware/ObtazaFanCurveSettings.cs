/*
 * Holds one fan-curve configuration: two channels, each a temperature axis index-paired with an
 * RPM array (13 points on channel 0 and 16 on channel 1 by default), plus interval, hysteresis and
 * RPM bounds. The static builders derive instances from a full-speed RPM, either by sampling the
 * piecewise default percent curve or by scaling duty percentages onto the default axes. Both
 * builders replace a non-positive full RPM with 6000. Properties are init-only, so changes go
 * through Clone, WithEnabled or WithSyncEnabled, which copy every array so the new instance shares
 * no buffer with the old one.
 */
namespace CalleVel.Hardware;

/// <summary>
/// 宝龙达官方软件兼容的风扇曲线设置：两个设备风扇通道 x 两条温度轴 x 2 字节风量。
/// 通道 0 表示辅助散热轴（GPU，对应 FanType=0），通道 1 表示主散热轴（CPU，对应 FanType=1）。
/// </summary>
internal sealed class ObtazaFanCurveSettings
{
    /// <summary>
    /// CpuPointCount and GpuPointCount equal the default channel-1 and channel-0 axis lengths;
    /// Legacy10PointCount is the per-channel count the store expects in format 3 files.
    /// </summary>
    internal const int CpuPointCount = 16;
    internal const int GpuPointCount = 13;
    internal const int Legacy10PointCount = 10;
    /// <summary>
    /// The store writes version 4; LegacyDutyFormatVersion is the version it reports when a file
    /// has no usable format number.
    /// </summary>
    internal const int CurrentFormatVersion = 4;
    internal const int LegacyDutyFormatVersion = 1;
    internal const int DefaultIntervalMs = 1000;
    internal const int DefaultMinRpm = 1200;
    internal const int DefaultTemperatureStartC = 40;
    internal const int DefaultTemperatureEndC = 100;
    internal const int FullRpm40Series = 6000;
    internal const int FullRpm30Series = 4900;
    internal const int DefaultFullRpm = FullRpm40Series;

    /// <summary> 有效最小风扇转速（RPM）：用户值低于 800 时回落到默认最小转速。 </summary>
    internal int EffectiveMinRpm => MinRpm >= 800 ? MinRpm : DefaultMinRpm;

    /// <summary>
    /// DefaultMaxRpm is 6000, the same as DefaultFullRpm; LegacyPointCount is the per-channel count
    /// the store expects in format 2 files.
    /// </summary>
    internal const int DefaultMaxRpm = FullRpm40Series;
    internal const int LegacyPointCount = 16;

    /// <summary> 本地存档无法解释（版本不认识 / 字段解析失败）时为 true。 </summary>
    internal bool IsUnreadableArchive { get; init; }

    /// <summary> 给调用方显示用的说明 ✅ </summary>
    internal string StatusNote { get; init; } = string.Empty;

    /// <summary> 是否启用宝龙达风扇曲线设备模式；默认关闭，避免用户未设置温度重映射规则直接覆盖风扇。 ✅ </summary>
    internal bool Enabled { get; init; }

    /// <summary> 双风扇联动开关，默认开启。 </summary>
    internal bool SyncEnabled { get; init; } = true;

    /// <summary>
    /// These defaults equal CreateDefault(6000), so an initializer that sets only some properties
    /// still gets complete default curves.
    /// </summary>
    internal int FormatVersion { get; init; } = CurrentFormatVersion;
    internal int HysteresisC { get; init; } = 3;
    internal int IntervalMs { get; init; } = DefaultIntervalMs;
    internal int MinRpm { get; init; } = DefaultMinRpm;
    internal int MaxRpm { get; init; } = DefaultMaxRpm;
    /// <summary>
    /// Temperature i and RPM i form point i of a channel, so a replacement pair must keep equal
    /// lengths.
    /// </summary>
    internal int[] Channel0Temperatures { get; init; } = DefaultGpuTemperatures();
    internal int[] Channel0Rpms { get; init; } = DefaultGpuRpms();
    internal int[] Channel1Temperatures { get; init; } = DefaultCpuTemperatures();
    internal int[] Channel1Rpms { get; init; } = DefaultCpuRpms();

    internal static int[] DefaultCpuTemperatures()
    {
        // Sixteen ascending points from 30 to 100 °C; the 30 °C point lies below the 40 °C start,
        // so it gets the flat 30% floor (1800 RPM at 6000).
        return new[] { 30, DefaultTemperatureStartC, 45, 50, 55, 60, 64, 68, 72, 75, 78, 81, 85, 90, 95, DefaultTemperatureEndC };
    }

    internal static int[] DefaultGpuTemperatures()
    {
        // Thirteen ascending points ending at 87 °C, which maps to 58 + 17×15/20 = 70.75%, or 4245
        // RPM at 6000.
        return new[] { 30, DefaultTemperatureStartC, 45, 50, 54, 58, 62, 66, 70, 74, 78, 82, 87 };
    }

    internal static int[] DefaultGpuRpms()
    {
        return DefaultRpms(FullRpm40Series, DefaultGpuTemperatures());
    }

    internal static int[] DefaultCpuRpms()
    {
        return DefaultRpms(FullRpm40Series, DefaultCpuTemperatures());
    }

    internal static int[] DefaultRpms(int fullRpm, int[] temperatures)
    {
        // Each point is rounded half away from zero and then clamped to 0..full; for example, 45
        // °C gives 34.67% of 6000, which is 2080 RPM.
        int safeFullRpm = fullRpm > 0 ? fullRpm : FullRpm40Series;
        int[] results = new int[temperatures.Length];
        for (int i = 0; i < temperatures.Length; i++)
        {
            double percent = DefaultRpmPercent(temperatures[i]);
            int rpm = (int)Math.Round(safeFullRpm * percent / 100.0, MidpointRounding.AwayFromZero);
            results[i] = Math.Clamp(rpm, 0, safeFullRpm);
        }
        return results;
    }

    /// <summary>
    /// 默认曲线的百分数等价形状：0-40°C 30%、40-70°C 30%→58%、70-90°C 58%→73%、90-100°C 73%→100%。
    /// </summary>
    internal static double DefaultRpmPercent(int tempC)
    {
        // Worked values: 55 °C gives 30 + 15×28/30 = 44%, 80 °C gives 58 + 10×15/20 = 65.5%, and
        // 95 °C gives 73 + 5×27/10 = 86.5%. Each segment ends where the next one begins, so the
        // curve has no jumps.
        if (tempC <= DefaultTemperatureStartC)
        {
            return 30.0;
        }
        if (tempC >= DefaultTemperatureEndC)
        {
            return 100.0;
        }
        if (tempC <= 70)
        {
            return 30.0 + (tempC - DefaultTemperatureStartC) * 28.0 / 30.0;
        }
        if (tempC <= 90)
        {
            return 58.0 + (tempC - 70) * 15.0 / 20.0;
        }
        return 73.0 + (tempC - 90) * 27.0 / 10.0;
    }

    internal static ObtazaFanCurveSettings FromLegacyDuties(int[] cpuDuties, int[] gpuDuties, int fullRpm, bool enabled)
    {
        // The result always uses the default temperature axes: GPU duties fill channel 0 with 13
        // points and CPU duties fill channel 1 with 16 points.
        int safeFullRpm = fullRpm > 0 ? fullRpm : FullRpm40Series;
        int[] cpuTemps = DefaultCpuTemperatures();
        int[] gpuTemps = DefaultGpuTemperatures();
        return new ObtazaFanCurveSettings
        {
            Enabled = enabled,
            FormatVersion = CurrentFormatVersion,
            SyncEnabled = true,
            HysteresisC = 3,
            IntervalMs = DefaultIntervalMs,
            MinRpm = DefaultMinRpm,
            MaxRpm = safeFullRpm,
            Channel0Temperatures = gpuTemps,
            Channel0Rpms = DutiesToRpms(gpuDuties, safeFullRpm, GpuPointCount),
            Channel1Temperatures = cpuTemps,
            Channel1Rpms = DutiesToRpms(cpuDuties, safeFullRpm, CpuPointCount)
        };
    }

    internal static int[] DutiesToRpms(int[] duties, int fullRpm, int count)
    {
        // The output always has count entries. A null or short duties array yields 0 RPM for the
        // missing points, and extra entries are ignored. Example at full 4900: duty 50 gives 2450
        // RPM, and duty 130 is clamped to 100, giving 4900.
        int[] results = new int[count];
        for (int i = 0; i < count; i++)
        {
            // 百分数上界 100（⛔ 夹成 68 时 Lite 曲线编辑器的点 = RPM/fullRpm × 100 会变成 40-60%，曲线形状凭空变掉 ✅）
            int duty = duties != null && i < duties.Length ? Math.Clamp(duties[i], 0, 100) : 0;
            int rpm = (int)Math.Round(fullRpm * duty / 100.0, MidpointRounding.AwayFromZero);
            results[i] = Math.Clamp(rpm, 0, fullRpm);
        }
        return results;
    }

    internal static ObtazaFanCurveSettings CreateDefault(int fullRpm)
    {
        // Example: fullRpm 4900 puts channel 1's 100 °C point at 4900 and its 30 °C point at 1470,
        // with MaxRpm also 4900 and Enabled explicitly false.
        int safeFullRpm = fullRpm > 0 ? fullRpm : FullRpm40Series;
        int[] gpuTemperatures = DefaultGpuTemperatures();
        int[] cpuTemperatures = DefaultCpuTemperatures();
        return new ObtazaFanCurveSettings
        {
            Enabled = false,
            FormatVersion = CurrentFormatVersion,
            SyncEnabled = true,
            HysteresisC = 3,
            IntervalMs = DefaultIntervalMs,
            MinRpm = DefaultMinRpm,
            MaxRpm = safeFullRpm,
            Channel0Temperatures = gpuTemperatures,
            Channel0Rpms = DefaultRpms(safeFullRpm, gpuTemperatures),
            Channel1Temperatures = cpuTemperatures,
            Channel1Rpms = DefaultRpms(safeFullRpm, cpuTemperatures)
        };
    }

    /// <summary>
    /// The four arrays are cloned, so edits to the copy's points do not reach this instance. A null
    /// enabledOverride keeps the current Enabled. The unreadable flag and status note are carried
    /// over as well.
    /// </summary>
    internal ObtazaFanCurveSettings Clone(bool? enabledOverride = null)
    {
        return new ObtazaFanCurveSettings
        {
            Enabled = enabledOverride ?? Enabled,
            FormatVersion = FormatVersion,
            SyncEnabled = SyncEnabled,
            HysteresisC = HysteresisC,
            IntervalMs = IntervalMs,
            MinRpm = MinRpm,
            MaxRpm = MaxRpm,
            Channel0Temperatures = (int[])Channel0Temperatures.Clone(),
            Channel0Rpms = (int[])Channel0Rpms.Clone(),
            Channel1Temperatures = (int[])Channel1Temperatures.Clone(),
            Channel1Rpms = (int[])Channel1Rpms.Clone(),
            IsUnreadableArchive = IsUnreadableArchive,
            StatusNote = StatusNote
        };
    }

    internal ObtazaFanCurveSettings WithEnabled(bool enabled)
    {
        return Clone(enabled);
    }

    /// <summary>
    /// This is the same field-by-field copy as Clone with SyncEnabled replaced, so a property added
    /// to the class must be added here and in Clone, or copies will lose it.
    /// </summary>
    internal ObtazaFanCurveSettings WithSyncEnabled(bool syncEnabled)
    {
        return new ObtazaFanCurveSettings
        {
            Enabled = Enabled,
            FormatVersion = FormatVersion,
            SyncEnabled = syncEnabled,
            HysteresisC = HysteresisC,
            IntervalMs = IntervalMs,
            MinRpm = MinRpm,
            MaxRpm = MaxRpm,
            Channel0Temperatures = (int[])Channel0Temperatures.Clone(),
            Channel0Rpms = (int[])Channel0Rpms.Clone(),
            Channel1Temperatures = (int[])Channel1Temperatures.Clone(),
            Channel1Rpms = (int[])Channel1Rpms.Clone(),
            IsUnreadableArchive = IsUnreadableArchive,
            StatusNote = StatusNote
        };
    }
}
