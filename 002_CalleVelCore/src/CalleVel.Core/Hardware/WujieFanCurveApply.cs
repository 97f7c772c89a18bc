/*
 * Starts a shared fan EC controller with a mode's curves and stops it once no owner still holds
 * it. Owners is a set, so repeated Save calls by one owner need only one Stop. The controller is
 * created lazily and discarded on the last Stop.
 */
using System.Collections.Generic;
using CalleVel.Mode;

namespace CalleVel.Hardware;

internal static class WujieFanCurveApply
{
    private static WujieFanEcController? _controller;
    private static readonly HashSet<object> Owners = new();
    private static WujieFanEcController Controller => _controller ??= new WujieFanEcController();

    internal static void Stop(object owner, string reason)
    {
        Owners.Remove(owner);
        if (Owners.Count > 0 || _controller == null) return;
        var controller = _controller; _controller = null;
        controller.Stop(reason);
    }

    internal static FanCurveApplyOutcome Save(
        object owner, string modeId, int[] cpu, int[] gpu,
        byte[] cpuTemps, byte[] gpuTemps, bool independent)
    {
        Owners.Add(owner);
        var controller = Controller;
        // Config writes are best effort: a failure is swallowed and does not stop the apply.
        try { AppConfig.Set("wujie_fan_independent", independent ? 1 : 0); } catch { }
        bool ok = controller.Start(cpuTemps, cpu, independent,
                                   gpuTemps, gpu, out var detail);
        PerfModeService.Instance?.RecordFanCurves(modeId, cpu, gpu);
        try
        {
            // Temperature axes are stored per mode id, with blank ids stored under active.
            var id = string.IsNullOrWhiteSpace(modeId) ? "active" : modeId;
            AppConfig.Set("wujie_fan_cputemps_" + id, string.Join(",", cpuTemps));
            AppConfig.Set("wujie_fan_gputemps_" + id, string.Join(",", gpuTemps));
        }
        catch { }
        return new FanCurveApplyOutcome(ok ? FanCurveApplyStatus.Applied
                                          : FanCurveApplyStatus.SaveFailed, detail ?? "", false);
    }
}
