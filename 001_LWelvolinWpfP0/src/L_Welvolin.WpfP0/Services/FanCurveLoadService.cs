/*
 * Reads the stored fan curve for one mode from the hardware layer and copies each field of the
 * reader's result, in the same order, into an app-side record.
 */
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

internal sealed record FanCurveLoadOutcome(
    byte[] CpuTemps,
    byte[] CpuDuties,
    byte[] GpuTemps,
    byte[] GpuDuties,
    bool? ObtazaLoop,
    bool? ObtazaSync,
    bool PersistIfMissing,
    int[] CpuSaved,
    int[] GpuSaved);

internal static class FanCurveLoadService
{
    internal static FanCurveLoadOutcome Load(string modeId)
    {
        // The device is taken from FanCurveTarget rather than passed in, so callers supply only
        // the mode id.
        FanCurveLoadResult r = FanCurveReader.Read(FanCurveTarget.Kind, FanCurveTarget.Hw, modeId);

        return new FanCurveLoadOutcome(
            r.CpuTemps, r.CpuDuties, r.GpuTemps, r.GpuDuties,
            r.ObtazaLoop, r.ObtazaSync,
            r.PersistIfMissing,
            r.CpuSaved, r.GpuSaved);
    }
}
