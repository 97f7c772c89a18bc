/*
 * Saves a mode's CPU and GPU fan duty curves and, when push is set, writes them to the hardware
 * and confirms them by readback. Without push the curves are only recorded, with the curve flag
 * off. With push, the curves are made non-decreasing, written, read back after a request and a 700
 * ms wait, and compared point by point. Only on a match are the written curves persisted: into
 * stored settings for mode ids starting with fw or custom, and through PerfModeService otherwise.
 */
namespace CalleVel.Hardware;

using CalleVel.Mode;

internal static class GcuFanCurveApply
{
    internal static async Task<FanCurveApplyOutcome> SaveAsync(
        WelvolinHw? hw, string modeId, int[] cpu, int[] gpu, bool push,
        byte[]? cpuTemps = null, byte[]? gpuTemps = null)
    {
        if (hw == null) return new FanCurveApplyOutcome(FanCurveApplyStatus.SaveFailed, "硬件不可用", false);
        if (!push)
        {
            PerfModeService.Instance?.RecordFanCurves(modeId, cpu, gpu);
            PerfModeService.Instance?.RecordFanCurveEnabled(modeId, false);
            return new FanCurveApplyOutcome(FanCurveApplyStatus.SavedNotPushed, "", false);
        }

        // The enabled flag is recorded before the write, so it stays set when the readback check
        // below fails.
        PerfModeService.Instance?.RecordFanCurveEnabled(modeId, true);
        // 下发前先按固件口径取保序非递减副本。
        int[] cpuApply = NormalizeMonotonic(cpu), gpuApply = NormalizeMonotonic(gpu);
        // This is logged only when normalizing changed a value; the arrays written are the
        // normalized copies, not the caller's.
        if (!SameDuties(cpuApply, cpu) || !SameDuties(gpuApply, gpu))
            Logger.WriteLine("[fan] 曲线下发前按固件口径规整为非递减："
                             + $"CPU={string.Join(",", cpuApply)} GPU={string.Join(",", gpuApply)}");
        await hw.SetFanCurve(0, cpuApply, cpuTemps).ConfigureAwait(false);
        await hw.SetFanCurve(1, gpuApply, gpuTemps).ConfigureAwait(false);
        await hw.Publish("Fan/Control", new Dictionary<string, object?> {
            ["Action"] = "GET_FAN_SPEED_CURVE_SETTING"
        }).ConfigureAwait(false);
        await Task.Delay(700).ConfigureAwait(false);
        if (cpuTemps != null)
            Logger.WriteLine($"[fan] GCU 温度轴下发={string.Join(",", cpuTemps)} 回读={string.Join(",", hw.CpuCurveUpT)}{(TempsMatch(cpuTemps, hw.CpuCurveUpT) ? "（已接受）" : "（未接受）")}");
        bool ok = CurveMatches(cpuApply, hw.CpuCurveDuty, hw.CpuCurveUpT, out var diffCpu);
        bool okGpu = CurveMatches(gpuApply, hw.GpuCurveDuty, hw.GpuCurveUpT, out var diffGpu);
        if (!ok || !okGpu)
        {
            var diff = ok ? diffGpu : diffCpu;
            Logger.WriteError($"[fan] 曲线回读不一致：{diff} · 下发 CPU={string.Join(",", cpu)} GPU={string.Join(",", gpu)} · 回读 CPU={string.Join(",", hw.CpuCurveDuty)} GPU={string.Join(",", hw.GpuCurveDuty)} · 回读温度 CPU={string.Join(",", hw.CpuCurveUpT)} GPU={string.Join(",", hw.GpuCurveUpT)}");
            return new FanCurveApplyOutcome(FanCurveApplyStatus.SaveFailed, $"曲线回读未确认（{diff}）", true);
        }
        if (modeId.StartsWith("fw", StringComparison.Ordinal) || modeId.StartsWith("custom", StringComparison.Ordinal))
        {
            var s = PerfModeStore.LoadSettings(modeId);
            // The with copy keeps every other stored setting and replaces only the duties (with
            // the normalized curves) and the curve flag.
            PerfModeStore.SaveSettings(modeId, s with { CpuFanDuty = cpuApply, GpuFanDuty = gpuApply, FanCurveOn = true });
        }
        else
        {
            PerfModeService.Instance?.RecordFanCurves(modeId, cpuApply, gpuApply);
            PerfModeService.Instance?.RecordFanCurveEnabled(modeId, true);
        }
        return new FanCurveApplyOutcome(FanCurveApplyStatus.Applied, "", false);
    }

    /// <summary>
    /// Copies the array and raises each point to at least its predecessor, so 30,50,40,60 becomes
    /// 30,50,50,60; the input is left unchanged.
    /// </summary>
    private static int[] NormalizeMonotonic(int[] duties)
    {
        var o = (int[])duties.Clone();
        for (int i = 1; i < o.Length; i++)
            if (o[i] < o[i - 1]) o[i] = o[i - 1];
        return o;
    }

    private static bool SameDuties(int[] a, int[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// Only the shared prefix is compared and requested 255 or 0 entries are skipped, so 40,255
    /// against 40,70 matches; a null readback never matches.
    /// </summary>
    private static bool TempsMatch(byte[] requested, byte[] actual)
    {
        if (actual == null) return false;
        int n = Math.Min(requested.Length, actual.Length);
        for (int i = 0; i < n; i++)
            if (requested[i] != 255 && requested[i] != 0 && requested[i] != actual[i])
                return false;
        return true;
    }

    private static bool CurveMatches(int[] request, byte[] actual, byte[] temps, out string diff)
    {
        diff = "";
        if (actual.Length < Math.Min(2, request.Length)) { diff = "GCU 没有回报曲线"; return false; }
        int count = Math.Min(request.Length, Math.Min(actual.Length, temps.Length));
        // 点数按 UpT 口径：该温度档起为 255/0=未启用，只统计有效点位。
        for (int i = 1; i < count; i++)
            if (temps[i] == 255 || temps[i] == 0) { count = i; break; }
        // Counting stops at the first temperature from index 1 that is 255 or 0; with fewer than
        // two points left, the first two requested points are still checked.
        if (count < 2) count = Math.Min(2, request.Length);
        for (int i = 0; i < count; i++)
        {
            // A read-back 255 is accepted for any request; other values are clamped to 0–100
            // first, so a reported 120 matches a requested 100.
            int actual100 = Math.Clamp((int)actual[i], 0, 100);
            if (actual[i] != 255 && actual100 != request[i])
            {
                diff = $"第 {i + 1} 点 期望 {request[i]}% 实际 {actual[i]}%（UpT={temps[i]}℃，共 {count} 个有效点）";
                return false;
            }
        }
        return true;
    }
}
