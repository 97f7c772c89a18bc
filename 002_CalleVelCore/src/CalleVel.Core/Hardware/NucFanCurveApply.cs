/*
 * Saves a mode's fan curves on the NUC path. Without push they are only recorded, with the curve
 * flag off. With push the table is written, and only if that succeeds are the fan ramp (300) and
 * isolated bits set.
 */
namespace CalleVel.Hardware;

using CalleVel.Mode;

internal static class NucFanCurveApply
{
    internal static FanCurveApplyOutcome Save(
        string modeId, int[] cpu, int[] gpu,
        byte[] cpuTemps, byte[] gpuTemps, bool push)
    {
        if (!push)
        {
            PerfModeService.Instance?.RecordFanCurves(modeId, cpu, gpu);
            PerfModeService.Instance?.RecordFanCurveEnabled(modeId, false);
            return new FanCurveApplyOutcome(FanCurveApplyStatus.SavedNotPushed, "", false);
        }

        var ok = NucFanTable.TryApply(cpuTemps, cpu, gpuTemps, gpu, out string detail);
        string rampDetail = "斜坡未改（曲线未写入）", isoDetail = "隔离位未改（曲线未写入）";
        var ramp = false;
        var iso = false;
        if (ok)
        {
            ramp = NucFanTable.TrySetFanRamp(true, 300, out rampDetail);
            iso = NucFanTable.TrySetFanIsolated(true, out isoDetail);
        }
        // Success needs all three steps; the curves are recorded either way, but the enabled flag
        // only on success.
        ok = ok && ramp && iso;
        detail = $"{detail} {rampDetail} {isoDetail}";
        Logger.WriteLine($"[nuc-fan] 自定义风扇应用 ok={ok} detail={detail}");
        PerfModeService.Instance?.RecordFanCurves(modeId, cpu, gpu);
        if (ok) PerfModeService.Instance?.RecordFanCurveEnabled(modeId, true);
        return new FanCurveApplyOutcome(ok ? FanCurveApplyStatus.Applied : FanCurveApplyStatus.SaveFailed, detail, false);
    }
}
