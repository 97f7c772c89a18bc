/*
 * Picks the fan curve to show for a mode. It tries sources in a fixed order and returns the first
 * one that applies: the Obtaza store (taking in legacy perf-mode duties when no Obtaza curve is
 * stored), the Wujie path, the live NUC table, saved perf-mode duties paired with remembered
 * temperature axes, the hardware's current curve, and finally built-in or shared defaults.
 * FanTableLooksSane gates each table taken from hardware or the NUC, so a blank or broken table
 * falls through to the next source. Temperatures are clamped to byte range and duties to 0..100
 * before they are returned.
 */
namespace CalleVel.Hardware;

internal static class FanCurveReader
{
    internal static FanCurveLoadResult Read(FanCurve.FanCurveBackendKind kind, WelvolinHw hw, string modeId)
    {
        // A null hardware handle skips every source, saved settings included, and yields the
        // shared defaults.
        if (hw == null)
            return Defaults();

        if (kind == FanCurve.FanCurveBackendKind.Obtaza)
        {
            var obtaza = hw.LoadObtazaFanCurve(modeId);
            var perfFallback = CalleVel.Mode.PerfModeStore.LoadSettings(modeId);
            // Legacy duties are taken only when no Obtaza curve is stored for this mode and both
            // saved arrays have at least 10 points; the loaded curve's MaxRpm and Enabled are
            // kept.
            if (!ObtazaFanCurveStore.ExistsForMode(modeId)
                && perfFallback.CpuFanDuty is { Length: >= 10 } cpuDuty
                && perfFallback.GpuFanDuty is { Length: >= 10 } gpuDuty)
            {
                obtaza = ObtazaFanCurveSettings.FromLegacyDuties(cpuDuty, gpuDuty, obtaza.MaxRpm, obtaza.Enabled);
            }
            // A missing FanCurveOn counts as on, so the curve is reported enabled only when both
            // the Obtaza flag and the perf-mode flag allow it. Channel 1 fills the CPU slots and
            // channel 0 the GPU slots.
            bool perfMaster = perfFallback.FanCurveOn ?? true;
            return new FanCurveLoadResult(
                TempsToBytes(obtaza.Channel1Temperatures),
                RpmsToPercent(obtaza.Channel1Rpms, obtaza.MaxRpm),
                TempsToBytes(obtaza.Channel0Temperatures),
                RpmsToPercent(obtaza.Channel0Rpms, obtaza.MaxRpm),
                obtaza.Enabled && perfMaster,
                obtaza.SyncEnabled);
        }

        // This path needs both hardware tables to pass the sanity check, yet it returns fixed
        // default temperature axes rather than the axes of those tables.
        if (hw.WujieSmuApu
            && FanTableLooksSane(hw.CpuCurveUpT, hw.CpuCurveDuty)
            && FanTableLooksSane(hw.GpuCurveUpT, hw.GpuCurveDuty))
        {
            var cpuTemps = WujieFanEcController.DefaultTemperatures();
            var gpuTemps = WujieFanEcController.DefaultGpuTemperatures();
            var perfWujie = CalleVel.Mode.PerfModeStore.LoadSettings(modeId);
            if (perfWujie.CpuFanDuty is { Length: >= 2 } cw && perfWujie.GpuFanDuty is { Length: >= 2 } gw)
            {
                // Wujie-specific remembered axes win over the EC ones, which win over the
                // defaults.
                var cpuRemembered = ReadRememberedTemps("wujie_fan_cputemps_", modeId)
                                    ?? ReadRememberedTemps("ec_fan_cputemps_", modeId)
                                    ?? cpuTemps;
                var gpuRemembered = ReadRememberedTemps("wujie_fan_gputemps_", modeId)
                                    ?? ReadRememberedTemps("ec_fan_gputemps_", modeId)
                                    ?? gpuTemps;
                // Saved duties are clamped to 0..100 but keep their stored length; they are not
                // padded to 16.
                return new FanCurveLoadResult(
                    cpuRemembered,
                    cw.Select(v => (byte)Math.Clamp(v, 0, 100)).ToArray(),
                    gpuRemembered,
                    gw.Select(v => (byte)Math.Clamp(v, 0, 100)).ToArray());
            }

            return new FanCurveLoadResult(
                cpuTemps,
                FanCurve.FanCurveDefaults.WujieCpuDutyBytes,
                gpuTemps,
                FanCurve.FanCurveDefaults.WujieGpuDutyBytes);
        }

        // The live NUC table is read only for the EC and NucUmi backends when no GCU is connected.
        // A table that fails the check falls through to the saved settings.
        if ((kind == FanCurve.FanCurveBackendKind.Ec || kind == FanCurve.FanCurveBackendKind.NucUmi) && !hw.IsGcuConnected)
        {
            if (NucFanTable.TryReadCurrent(out var nucCpu, out var nucCpuDuty, out var nucGpu, out var nucGpuDuty)
                && FanTableLooksSane(nucCpu, nucCpuDuty)
                && FanTableLooksSane(nucGpu, nucGpuDuty))
            {
                return new FanCurveLoadResult(nucCpu, nucCpuDuty, nucGpu, nucGpuDuty);
            }
        }

        var perf = CalleVel.Mode.PerfModeStore.LoadSettings(modeId);
        // A saved array with fewer than two points counts as missing, and this branch needs arrays
        // for both fans.
        int[]? ecCpu = perf.CpuFanDuty is { Length: >= 2 } cd ? cd : null;
        int[]? ecGpu = perf.GpuFanDuty is { Length: >= 2 } gd ? gd : null;
        if (ecCpu is not null && ecGpu is not null)
        {
            var cpuTempsFromStore = ReadRememberedTemps("ec_fan_cputemps_", modeId)
                                    ?? FanCurve.FanCurveDefaults.CpuTemperatures;
            var gpuTempsFromStore = ReadRememberedTemps("ec_fan_gputemps_", modeId)
                                    ?? FanCurve.FanCurveDefaults.GpuTemperatures;
            return new FanCurveLoadResult(
                cpuTempsFromStore,
                ecCpu.Select(v => (byte)Math.Clamp(v, 0, 100)).ToArray(),
                gpuTempsFromStore,
                ecGpu.Select(v => (byte)Math.Clamp(v, 0, 100)).ToArray());
        }

        if (FanTableLooksSane(hw.CpuCurveUpT, hw.CpuCurveDuty) && FanTableLooksSane(hw.GpuCurveUpT, hw.GpuCurveDuty))
        {
            return new FanCurveLoadResult(
                hw.CpuCurveUpT,
                hw.CpuCurveDuty,
                hw.GpuCurveUpT,
                hw.GpuCurveDuty);
        }

        // Custom and fw modes get the shared defaults. PersistIfMissing is set only when a GCU is
        // connected. CpuSaved and GpuSaved carry any single saved array, since both can't be
        // present here.
        if (modeId.StartsWith("custom", StringComparison.Ordinal) || modeId.StartsWith("fw", StringComparison.Ordinal))
        {
            return new FanCurveLoadResult(
                FanCurve.FanCurveDefaults.CpuTemperatures,
                FanCurve.FanCurveDefaults.CpuDutyBytes,
                FanCurve.FanCurveDefaults.GpuTemperatures,
                FanCurve.FanCurveDefaults.GpuDutyBytes,
                PersistIfMissing: hw.IsGcuConnected,
                CpuSaved: ecCpu,
                GpuSaved: ecGpu);
        }

        if (hw.TryGetBuiltInDefaultFanCurve(out var builtInCpuTemps, out var builtInCpuDuties, out var builtInGpuTemps, out var builtInGpuDuties))
        {
            return new FanCurveLoadResult(builtInCpuTemps, builtInCpuDuties, builtInGpuTemps, builtInGpuDuties);
        }

        return Defaults();
    }

    /// <summary>
    /// Builds the key from the prefix plus the mode id, or plus "active" when the id is blank, and
    /// parses a comma-separated list, keeping the first 16 values. It returns null on an empty
    /// value, fewer than 16 parts, any entry that doesn't parse as a byte, or an exception, so
    /// callers can chain fallbacks with ??. Example: "40,45,...,95" with 16 numbers becomes a
    /// 16-byte axis.
    /// </summary>
    private static byte[]? ReadRememberedTemps(string prefix, string modeId)
    {
        try
        {
            string key = prefix + (string.IsNullOrWhiteSpace(modeId) ? "active" : modeId);
            string value = AppConfig.GetString(key, null) ?? string.Empty;
            if (value.Length == 0) return null;
            string[] parts = value.Split(',');
            if (parts.Length < 16) return null;
            var temps = new byte[16];
            for (int i = 0; i < temps.Length; i++)
            {
                if (!byte.TryParse(parts[i].Trim(), out temps[i]))
                    return null;
            }
            return temps;
        }
        catch
        {
            return null;
        }
    }

    private static FanCurveLoadResult Defaults() =>
        new(
            FanCurve.FanCurveDefaults.CpuTemperatures,
            FanCurve.FanCurveDefaults.CpuDutyBytes,
            FanCurve.FanCurveDefaults.GpuTemperatures,
            FanCurve.FanCurveDefaults.GpuDutyBytes);

    /// <summary>
    /// Accepts only arrays of at least 16 entries whose first 16 points form a non-decreasing
    /// curve, with temperatures 0..120 and duties 0..100. A temperature of 255 ends the curve, and
    /// any real point after it rejects the table. Some point past the first must have a non-zero
    /// temperature and duty, so an all-zero table fails. Example: temperatures 30,40,255,... with
    /// duties 0,20 pass because point 1 is (40,20).
    /// </summary>
    internal static bool FanTableLooksSane(byte[]? temps, byte[]? duties)
    {
        if (temps is null || duties is null || temps.Length < 16 || duties.Length < 16)
            return false;

        bool ended = false;
        int previousTemp = -1;
        int previousDuty = -1;
        bool hasMeaningfulPoint = false;
        for (int i = 0; i < 16; i++)
        {
            int temp = temps[i];
            int duty = duties[i];

            if (temp == 255)
            {
                ended = true;
                continue;
            }

            if (ended || temp < 0 || temp > 120 || temp < previousTemp)
                return false;

            previousTemp = temp;
            if (duty < 0 || duty > 100 || duty < previousDuty)
                return false;

            previousDuty = duty;
            if (i > 0 && temp > 0 && duty > 0)
                hasMeaningfulPoint = true;
        }

        return hasMeaningfulPoint;
    }

    /// <summary>
    /// Copies up to 16 temperatures, clamped to 0..255; missing entries stay 0.
    /// </summary>
    private static byte[] TempsToBytes(int[] temps)
    {
        var bytes = new byte[16];
        for (int i = 0; i < bytes.Length && i < temps.Length; i++)
            bytes[i] = (byte)Math.Clamp(temps[i], 0, 255);
        return bytes;
    }

    /// <summary>
    /// Turns each RPM into a rounded percent of maxRpm, clamped to 0..100. A maxRpm below 1 is
    /// treated as 1, which avoids division by zero. Example: 2500 of 5000 gives 50. Points past 16
    /// are dropped and missing ones stay 0.
    /// </summary>
    private static byte[] RpmsToPercent(int[] rpms, int maxRpm)
    {
        var pct = new byte[16];
        int max = Math.Max(1, maxRpm);
        for (int i = 0; i < pct.Length && i < rpms.Length; i++)
            pct[i] = (byte)Math.Clamp((int)Math.Round(rpms[i] * 100.0 / max), 0, 100);
        return pct;
    }
}
