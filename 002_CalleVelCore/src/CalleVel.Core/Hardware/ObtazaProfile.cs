/*
 * Collects fixed numeric limits for fans, power limits, temperature limits and keyboard lighting,
 * together with small pure helpers that normalise or describe values. Board matching is delegated
 * to BoardWhitelist. The fan percentage denominator reuses the 30-series full RPM from the
 * fan-curve settings.
 */
namespace CalleVel.Hardware;

/// <summary>
/// 宝龙达 WMI BIOS 控制的安全参数边界。这里只处理纯计算，不做任何设备写入。
/// </summary>
internal static class ObtazaProfile
{
    /// <summary>
    /// Equals FullRpm40Series (6000). FanPercentDenominatorRpmFor returns it for every generation
    /// except Gen30, which gets 4900.
    /// </summary>
    internal const int FanPercentDenominatorRpm = 6000;

    internal const int FanManualMaxUnits100Rpm = 68;

    internal const int FanCurveRampUpRpmPerSec = 800;

    internal const int FanCurveRampDownRpmPerSec = 150;

    internal const int FanTrueMaxUnits30Series = 49;

    internal const int FanTrueMaxUnits40Series = 60;

    internal const int FanTypeLarge = 0;

    internal const int FanTypeSmall = 1;

    internal const int PlMinWatts = 5;

    internal const int Pl1MaxWatts = 120;

    internal const int Pl2MaxWatts = 150;

    internal const int TccMinCelsius = 60;

    internal const int TccMaxCelsius = 105;

    internal const int Unset = 0;

    internal const int StapmTimeMinSeconds = 1;

    internal const int StapmTimeMaxSeconds = 600;

    internal static readonly string[] KeyboardEffectIds = { "Off", "Single", "Rainbow" };

    internal static readonly TempSource[] CpuTempSources =
        { TempSource.Vendor, TempSource.Lhm, TempSource.Acpi };

    internal static readonly TempSource[] GpuTempSources =
        { TempSource.Vendor, TempSource.Lhm, TempSource.Nvml };

    internal static bool MatchesBoard(string? baseBoardProduct)
    {
        // 机型判断统一交给 BoardWhitelist
        return BoardWhitelist.Matches(baseBoardProduct);
    }

    /// <summary> 风扇百分比的满转速分母：30 系显卡机型按 4900 RPM，其余按 6000 RPM。 </summary>
    internal static int FanPercentDenominatorRpmFor(Gpu.DgpuGenerationKind generation)
        => generation == Gpu.DgpuGenerationKind.Gen30 ? ObtazaFanCurveSettings.FullRpm30Series : FanPercentDenominatorRpm;
    internal static int BrightnessMax(Gpu.DgpuGenerationKind generation)
        => 3;

    internal static bool IsKeyboardModeWritable(byte mode)
    {
        // Only modes 1 and 2 count as writable; 0 and every other byte return false.
        return mode == 1 || mode == 2;
    }

    internal static string NormalizeKeyboardEffect(string? effect)
    {
        // Matching ignores case and returns the canonical spelling, so "rainbow" becomes
        // "Rainbow". Null, blank or unknown names all fall back to "Single".
        if (!string.IsNullOrWhiteSpace(effect))
        {
            foreach (string id in KeyboardEffectIds)
            {
                if (string.Equals(id, effect, StringComparison.OrdinalIgnoreCase))
                {
                    return id;
                }
            }
        }

        return "Single";
    }

    internal enum TempSource
    {
        Vendor,
        Lhm,
        Nvml,
        Acpi
    }

    internal static string DescribeTempSources(TempSource[] sources)
    {
        var parts = new string[sources.Length];
        for (int i = 0; i < sources.Length; i++)
        {
            // An enum value without a label falls back to its enum name, so an added member still
            // prints. The array order is kept in the joined output.
            parts[i] = sources[i] switch
            {
                TempSource.Vendor => "厂商",
                TempSource.Lhm => "LHM",
                TempSource.Nvml => "NVML",
                TempSource.Acpi => "ACPI热区",
                _ => sources[i].ToString()
            };
        }
        return string.Join("→", parts);
    }

    internal static string DescribeTemperatureSources()
    {
        // Example output: CPU=[厂商→LHM→ACPI热区] · GPU=[厂商→LHM→NVML].
        return "CPU=[" + DescribeTempSources(CpuTempSources) + "] · GPU=[" + DescribeTempSources(GpuTempSources) + "]";
    }
}
