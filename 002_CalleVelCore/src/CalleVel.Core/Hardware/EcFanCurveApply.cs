/*
 * Stores a performance mode's CPU and GPU fan duty curves and, when asked, writes them to the
 * embedded controller. Save takes one of three paths: store only, a five-point write when
 * EcFanFivePoint.InUse, or otherwise a NucFanTable write followed by the isolation and ramp
 * writes. Every path calls RememberTemps, which writes the temperature axes to AppConfig and then
 * into the mode's PerfModeStore settings. FanCurvePersistence separately fills in or clears the
 * duties stored through ModeSettings.
 */
using System;

namespace CalleVel.Hardware;

/// <summary>
/// 风扇自定义曲线的 EC 侧应用 / 落档。
///
/// 语义陈述：保存但不应用（<c>push</c>=false）仍要把当前编辑器温度轴与曲线落档。
/// </summary>
internal static class EcFanCurveApply {
    /// <summary>返回应用结果。保存但不应用 → <see cref="FanCurveApplyStatus.SavedNotPushed"/>。</summary>
    internal static FanCurveApplyOutcome Save(string modeId, int[] cpu, int[] gpu, byte[] cpuTemps, byte[] gpuTemps, bool push) {
        // With push false nothing reaches the hardware. FanCurveOn is forced false so the stored
        // state never claims this curve is running.
        if (!push) {
            RememberTemps(modeId, cpuTemps, gpuTemps);
            // 保存但不应用：落档曲线，并标记曲线未在 EC 上运行。
            CalleVel.Mode.PerfModeStore.SaveSettings(modeId,
                CalleVel.Mode.PerfModeStore.LoadSettings(modeId) with { CpuFanDuty = cpu, GpuFanDuty = gpu, FanCurveOn = false });
            return new(FanCurveApplyStatus.SavedNotPushed);
        }

        // 五点风扇协议：按 CPU 温度轴采样成五点写入。
        if (EcFanFivePoint.InUse) {
            // The five points are sampled from the CPU axis and CPU duties only; the GPU duties
            // are stored but not written on this path.
            var fpOk = EcFanFivePoint.TrySet(EcFanFivePoint.Sample(cpuTemps, cpu), out var fpDetail);
            Logger.WriteError("[gcu-ec] 五点风扇" + (fpOk ? "已写入：" : "写入失败：") + fpDetail);
            // 写入成功：FanCurveOn 置 true；不成功则保留原值。
            var oldFp = CalleVel.Mode.PerfModeStore.LoadSettings(modeId);
            // A failed write keeps the previous FanCurveOn, but a stored null becomes false here.
            CalleVel.Mode.PerfModeStore.SaveSettings(modeId, oldFp with { CpuFanDuty = cpu, GpuFanDuty = gpu, FanCurveOn = fpOk || (oldFp.FanCurveOn ?? false) });
            RememberTemps(modeId, cpuTemps, gpuTemps);
            return new(fpOk ? FanCurveApplyStatus.Applied : FanCurveApplyStatus.WriteFailed, fpDetail);
        }

        var ok = NucFanTable.TryApply(cpuTemps, cpu, gpuTemps, gpu, "应用", out var detail, NucFanTable.GpuCurveSupported);
        var iso = "隔离位未改（曲线未写入）"; var ramp = "斜坡未改（曲线未写入）";
        var isoOk = false; var rampOk = false;
        // The isolation and ramp writes are only tried after the table write succeeds; otherwise
        // their "not changed" texts end up in the detail.
        if (ok) {
            isoOk = NucFanTable.TrySetFanIsolated(true, out iso);   // 独立风扇表
            var s = CalleVel.Mode.PerfModeStore.LoadSettings(modeId);
            // A missing ramp flag means off, and a missing ramp time means 300.
            rampOk = NucFanTable.TrySetFanRamp(s.FanSwitchSpeedOn ?? false, s.FanSwitchSpeedMs ?? 300, out ramp);
        }
        RememberTemps(modeId, cpuTemps, gpuTemps);
        // Applied needs all three writes, so a failed isolation or ramp write reports WriteFailed
        // even though the table itself was written.
        ok = ok && isoOk && rampOk;
        // The settings are reloaded after RememberTemps so the copy carries the new temperature
        // axes; saving `s` from before would write the old axes back.
        var oldBl = CalleVel.Mode.PerfModeStore.LoadSettings(modeId);
        CalleVel.Mode.PerfModeStore.SaveSettings(modeId, oldBl with { CpuFanDuty = cpu, GpuFanDuty = gpu, FanCurveOn = ok ? true : oldBl.FanCurveOn });
        detail = detail + " " + iso + " " + ramp;
        Logger.WriteError("[gcu-ec] 自定义风扇应用 ok=" + ok + " " + detail);
        return new(ok ? FanCurveApplyStatus.Applied : FanCurveApplyStatus.WriteFailed, detail);
    }

    private static void RememberTemps(string modeId, byte[] cpuTemps, byte[] gpuTemps) {
        try {
            // A blank modeId falls back to the "active" key for both AppConfig and PerfModeStore.
            var id = string.IsNullOrWhiteSpace(modeId) ? "active" : modeId;
            // A null or empty axis leaves the existing entry alone; values are stored as a comma
            // list, e.g. {40,60,80} becomes "40,60,80".
            if (cpuTemps is { Length: > 0 }) AppConfig.Set("ec_fan_cputemps_" + id, string.Join(",", cpuTemps));
            if (gpuTemps is { Length: > 0 }) AppConfig.Set("ec_fan_gputemps_" + id, string.Join(",", gpuTemps));
            // 立刻落档，避免进程提前结束时丢失
            AppConfig.Flush();
            var old = CalleVel.Mode.PerfModeStore.LoadSettings(id);
            CalleVel.Mode.PerfModeStore.SaveSettings(id, old with {
                CpuCurveTemps = cpuTemps is { Length: > 0 } ? cpuTemps : old.CpuCurveTemps,
                GpuCurveTemps = gpuTemps is { Length: > 0 } ? gpuTemps : old.GpuCurveTemps });
        } catch (Exception ex) { Logger.WriteLine("[fan] 记录 EC 温度轴失败（已吞掉）：" + ex.Message); }
    }
}

internal readonly record struct FanCurveApplyOutcome(FanCurveApplyStatus Status, string Detail = "", bool PreserveDirty = false) {
    /// <summary>
    /// Ok counts the two stored-but-not-running statuses as success alongside Applied.
    /// </summary>
    internal bool Ok => Status is FanCurveApplyStatus.Applied or FanCurveApplyStatus.SavedNotPushed or FanCurveApplyStatus.SavedInactiveProfile;
}

/// <summary>风扇曲线存档的检查与清理。</summary>
internal static class FanCurvePersistence {
    internal static bool IsLocalCurveMode(string modeId)
    {
        // custom* 是用户档案；fw* 是厂家固件具名档位。
        return modeId.StartsWith("custom", StringComparison.Ordinal) || modeId.StartsWith("fw", StringComparison.Ordinal);
    }

    /// <summary>本地曲线档缺少存档时，补写当前的风扇曲线。</summary>
    internal static void PersistIfMissing(string modeId, int[]? cpuSaved, int[]? gpuSaved, int[] cpu, int[] gpu)
    {
        // Duties are written only when at least one side is missing; a side that is already saved
        // keeps its stored value.
        if (!IsLocalCurveMode(modeId) || (cpuSaved is not null && gpuSaved is not null)) return;
        try
        {
            var saved = CalleVel.Mode.ModeSettings.Load(modeId);
            CalleVel.Mode.ModeSettings.Save(modeId, saved with { CpuFanDuty = cpuSaved ?? cpu, GpuFanDuty = gpuSaved ?? gpu });
        }
        catch (Exception ex) { Logger.WriteLine("[fan] 补写曲线存档失败（已吞掉）：" + ex.Message); }
    }

    internal static void ClearDuties(string modeId)
    {
        try
        {
            var saved = CalleVel.Mode.ModeSettings.Load(modeId);
            // Both sides are set to null together; errors are logged and swallowed.
            CalleVel.Mode.ModeSettings.Save(modeId, saved with { CpuFanDuty = null, GpuFanDuty = null });
        }
        catch (Exception ex) { Logger.WriteLine("[fan] 清空曲线存档失败（已吞掉）：" + ex.Message); }
    }
}

/// <summary>
/// Every field after the four curve arrays has a default, so a load result only needs those four.
/// </summary>
internal sealed record FanCurveLoadResult(
    byte[]? CpuTemps, byte[]? CpuDuties, byte[]? GpuTemps, byte[]? GpuDuties,
    bool? ObtazaLoop = null, bool? ObtazaSync = null, bool PersistIfMissing = false,
    int[]? CpuSaved = null, int[]? GpuSaved = null);
