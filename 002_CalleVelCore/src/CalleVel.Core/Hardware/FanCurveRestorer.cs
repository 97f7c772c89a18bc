/*
 * Resets a fan curve to its firmware or built-in default according to the backend kind and reports
 * the outcome in a FanCurveRestoreResult. Handled is false when the kind or connection state has
 * no restore path here. Otherwise Success, ClearSaved and ReloadFromHardware carry the outcome and
 * follow-up flags. Only the GCU path returns the curve it wrote; the others return null arrays.
 */
namespace CalleVel.Hardware;

internal sealed record FanCurveRestoreResult(
    bool Handled,
    bool Success,
    bool ClearSaved,
    bool ReloadFromHardware,
    FanCurveRestoreKind Kind,
    string Detail,
    byte[]? CpuTemps,
    byte[]? CpuDuties,
    byte[]? GpuTemps,
    byte[]? GpuDuties);

internal static class FanCurveRestorer
{
    /// <summary>
    /// Any exception is caught and reported as handled but failed, with the exception type and
    /// message as the detail.
    /// </summary>
    internal static async Task<FanCurveRestoreResult> RestoreAsync(FanCurve.FanCurveBackendKind kind, WelvolinHw hw)
    {
        if (hw == null)
            return NotHandled();

        try
        {
            switch (kind)
            {
                case FanCurve.FanCurveBackendKind.Obtaza:
                    // The Obtaza reset counts as failed when there is no perf-mode service
                    // instance. ClearSaved follows success, and a hardware reload is always
                    // requested.
                    var obtazaOk = CalleVel.Mode.PerfModeService.Instance?.ResetObtazaFanToFirmwareDefault() ?? false;
                    return new FanCurveRestoreResult(true, obtazaOk, obtazaOk, true,
                        obtazaOk ? FanCurveRestoreKind.Restored : FanCurveRestoreKind.None,
                        obtazaOk ? "" : "交回固件未全部确认（详见 [reset] 日志）",
                        null, null, null, null);
                case FanCurve.FanCurveBackendKind.NucUmi:
                    // NucUmi restores the table but keeps saved curves; EC clears them.
                    return RestoreEcTable(FanCurveRestoreKind.NucTable, false);
#pragma warning disable CS0618
                case FanCurve.FanCurveBackendKind.Ec:
                    return RestoreEcTable(FanCurveRestoreKind.EcTable, true);
                case FanCurve.FanCurveBackendKind.Wujie:
                    // Wujie uses the EC table restore when the local fan-curve flag is on.
                    // Otherwise it needs a connected GCU.
                    if (GcuEcExperimental.LocalFanCurve)
                        return RestoreEcTable(FanCurveRestoreKind.EcTable, true);
                    return hw.IsGcuConnected ? await RestoreGcuAsync(hw).ConfigureAwait(false) : NotHandled();
                case FanCurve.FanCurveBackendKind.Gcu:
                    return await RestoreGcuAsync(hw).ConfigureAwait(false);
                default:
                    return NotHandled();
            }
#pragma warning restore CS0618
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[fan] 恢复默认曲线失败：" + ex.GetType().Name + " " + ex.Message);
            return new FanCurveRestoreResult(true, false, false, false, FanCurveRestoreKind.None,
                ex.GetType().Name + " " + ex.Message, null, null, null, null);
        }
    }

    private static FanCurveRestoreResult RestoreEcTable(FanCurveRestoreKind kind, bool clearSaved)
    {
        // Both steps always run. Success needs both the table restore and turning fan isolation
        // off to succeed, and their details are joined with a space.
        var tableOk = NucFanTable.TryRestoreDefault(out var tableDetail);
        var isolated = NucFanTable.TrySetFanIsolated(false, out var isolatedDetail);
        tableOk &= isolated;
        return new FanCurveRestoreResult(true, tableOk, clearSaved, true, kind,
            tableDetail + " " + isolatedDetail, null, null, null, null);
    }

    private static async Task<FanCurveRestoreResult> RestoreGcuAsync(WelvolinHw hw)
    {
        // Without a built-in default curve, the result is handled but failed.
        if (!hw.TryGetBuiltInDefaultFanCurve(out var cpuTemps, out var cpuDuties, out var gpuTemps, out var gpuDuties))
        {
            return new FanCurveRestoreResult(true, false, false, false, FanCurveRestoreKind.None, "", null, null, null, null);
        }

        // Axis lengths are taken before writing so the log can compare old and new point counts.
        int cpuAxisBefore = CountAxisPoints(hw.CpuCurveUpT);
        int gpuAxisBefore = CountAxisPoints(hw.GpuCurveUpT);
        // Fan 0 is the CPU and fan 1 the GPU, and duties are widened to int. The written curve is
        // returned with ReloadFromHardware false.
        await hw.SetFanCurve(0, cpuDuties.Select(v => (int)v).ToArray(), cpuTemps).ConfigureAwait(false);
        await hw.SetFanCurve(1, gpuDuties.Select(v => (int)v).ToArray(), gpuTemps).ConfigureAwait(false);
        Logger.WriteLine($"[fan] 恢复默认曲线：CPU 轴 {cpuAxisBefore} 点 → 默认 {CountAxisPoints(cpuTemps)} 点 · GPU 轴 {gpuAxisBefore} 点 → 默认 {CountAxisPoints(gpuTemps)} 点");

        return new FanCurveRestoreResult(true, true, true, false, FanCurveRestoreKind.GcuBuiltin, "",
            cpuTemps, cpuDuties, gpuTemps, gpuDuties);
    }

    /// <summary>
    /// Counts leading points before the first 0 or 255 entry. Example: 30,40,50,0,... gives 3, and
    /// null gives 0.
    /// </summary>
    private static int CountAxisPoints(byte[]? axis)
    {
        if (axis == null) return 0;
        int count = 0;
        while (count < axis.Length && axis[count] != 0 && axis[count] != 255)
            count++;
        return count;
    }

    private static FanCurveRestoreResult NotHandled() =>
        new(false, false, false, false, FanCurveRestoreKind.None, "", null, null, null, null);
}
