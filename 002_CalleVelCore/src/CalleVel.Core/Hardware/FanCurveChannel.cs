/*
 * Defines the value types for a fan-curve request and its result, and routes a curve to the
 * backend kind chosen by FanCurveBackendFactory.Resolve. ApplyAsync first expands duties to 16
 * points clamped to 0..100, keeps a temperature axis only if it has exactly 16 entries, and reuses
 * the CPU duties when GPU duties are missing. Each backend then fills missing temperature axes its
 * own way: Wujie from its default axis, the EC-table kinds from the live table, and GCU ignores
 * them. Failures come back as an outcome with Applied false; only cancellation propagates as an
 * exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalleVel.Hardware;

/// <summary>风扇曲线下发请求（后端无关的值对象）。</summary>
/// <param name="CpuDuties">CPU 目标占空比（百分比）。</param>
/// <param name="GpuDuties">GPU 目标占空比（百分比）；缺省时用 CPU 曲线。</param>
/// <param name="CpuTemps">CPU 温度轴（16 点）；<c>null</c> 表示调用方未提供。</param>
/// <param name="GpuTemps">GPU 温度轴（16 点）；规则同 <paramref name="CpuTemps"/>。</param>
/// <param name="Independent">CPU/GPU 是否独立曲线。</param>
/// <param name="RampEnabled">切换平滑是否启用。</param>
/// <param name="RampMs">切换平滑时长（毫秒）。</param>
internal readonly record struct FanCurveRequest(
    System.Collections.Generic.IReadOnlyList<int> CpuDuties,
    System.Collections.Generic.IReadOnlyList<int> GpuDuties,
    System.Collections.Generic.IReadOnlyList<byte>? CpuTemps,
    System.Collections.Generic.IReadOnlyList<byte>? GpuTemps,
    bool Independent,
    bool RampEnabled,
    int RampMs);

/// <summary>风扇曲线下发结果。</summary>
/// <param name="Applied">写入成功。注意这不是风扇实际响应的证明。</param>
/// <param name="Writer">实际承担写入的后端名（诊断/截图用）。</param>
/// <param name="Detail">后端报告细节。</param>
internal readonly record struct FanCurveOutcome(bool Applied, string Writer, string Detail);

/// <summary>
/// 风扇**曲线下发**的机型调度入口：按这台机的后端选择写入路径。
///   - **宝龙达** → 不经本路径，由档位应用侧处理
///   - **无界 SMU APU** → <see cref="WujieFanEcController"/>
///   - **同方 EC 表（UMI/NUC 或 EC 直连）** → <c>NucFanTable</c>；温度轴缺失时读当前表补齐
///   - **同方 GCU** → <c>SetFanCurve</c>
/// </summary>
internal static class FanCurveChannel
{
    /// <summary>把曲线下发到这台机的风扇后端。</summary>
    internal static async Task<FanCurveOutcome> ApplyAsync(
        WelvolinHw hw, FanCurveRequest request, CancellationToken ct)
    {
        if (hw is null) return new FanCurveOutcome(false, "无后端", "硬件后端未就绪");
        // A null or empty CPU list ends the call here, before any backend is resolved.
        int[]? cpuDuty = ToDuty16(request.CpuDuties);
        if (cpuDuty is null) return new FanCurveOutcome(false, "无数据", "没有可下发的 CPU 曲线点位");
        // Without GPU duties, gpuDuty is the same array as cpuDuty, and the Gcu case tests exactly
        // this to skip its second write.
        int[] gpuDuty = ToDuty16(request.GpuDuties) ?? cpuDuty;
        // A temperature list of any length other than 16 becomes null and is treated as missing
        // below.
        byte[]? cpuTemps = ToTemps(request.CpuTemps);
        byte[]? gpuTemps = ToTemps(request.GpuTemps);
        // Resolved outside the try so the catch can name the backend kind in its detail.
        var kind = FanCurve.FanCurveBackendFactory.Resolve(hw);
        try
        {
            switch (kind)
            {
                // Returns the shared NotHandled outcome, whose Applied is false.
                case FanCurve.FanCurveBackendKind.Obtaza:
                    // 宝龙达走**本机** PWM→RPM 环，由档位应用侧处理。
                    return NotHandled;

                case FanCurve.FanCurveBackendKind.Wujie:
                {
                    // SMU APU：无界的 EC 表；缺温度轴时用默认温度轴。
                    byte[] eTemps = cpuTemps is { Length: 16 } ? cpuTemps : WujieFanEcController.DefaultTemperatures();
                    // A missing GPU axis reuses the CPU axis, which may itself be the default.
                    byte[] eGpuTemps = gpuTemps is { Length: 16 } ? gpuTemps : eTemps;
                    var wujieResult = new WujieFanEcController().Start(
                        eTemps, cpuDuty,
                        request.Independent,
                        eGpuTemps, gpuDuty,
                        out string weec);
                    return new FanCurveOutcome(wujieResult, "无界 EC 表", weec);
                }

                case FanCurve.FanCurveBackendKind.NucUmi:
                case FanCurve.FanCurveBackendKind.Ec:
                    // 温度轴缺失时读当前表补齐。
                    if (cpuTemps is null || cpuTemps.Length != 16 || gpuTemps is null || gpuTemps.Length != 16)
                        if (NucFanTable.TryReadCurrent(out byte[] liveCpu, out _, out byte[] liveGpu, out _))
                        {
                            // Only the missing axis is replaced, so a caller-supplied CPU axis is
                            // kept even when the GPU axis comes from the live table.
                            if (cpuTemps is null || cpuTemps.Length != 16) cpuTemps = liveCpu;
                            if (gpuTemps is null || gpuTemps.Length != 16) gpuTemps = liveGpu;
                        }
                    // Reached when the live-table read failed and at least one axis is still
                    // missing; nothing is written then.
                    if (cpuTemps is null || cpuTemps.Length != 16 || gpuTemps is null || gpuTemps.Length != 16)
                        return new FanCurveOutcome(false, "同方 EC 表", "温度轴缺失（既没保存也读不到当前表）");
                    // All three writes run in order, and each runs even if an earlier one failed.
                    bool tableApplied = NucFanTable.TryApply(cpuTemps, cpuDuty, gpuTemps, gpuDuty, out string writeReport);
                    bool isolated = NucFanTable.TrySetFanIsolated(true, out string _);
                    bool ramped = NucFanTable.TrySetFanRamp(request.RampEnabled, request.RampMs, out string _);
                    string writer = "同方 EC 表";
                    string detail = writeReport + (ramped ? "" : " · 切换速度未写入");
                    // Applied needs both the table write and the isolation flag; a failed ramp
                    // write only appends a note to the detail.
                    return new FanCurveOutcome(tableApplied && isolated, writer, detail);

                case FanCurve.FanCurveBackendKind.Gcu:
                    // Index 0 takes the CPU duties and index 1 the GPU duties; temperature axes
                    // are not passed on this path.
                    await hw!.SetFanCurve(0, cpuDuty!, null).ConfigureAwait(false);
                    // This compares references, so GPU duties passed as a separate list are
                    // written even when their values equal the CPU duties.
                    if (gpuDuty != cpuDuty) await hw!.SetFanCurve(1, gpuDuty, null).ConfigureAwait(false);
                    return new FanCurveOutcome(true, "同方 GCU 曲线", "已发布 CPU/GPU 曲线");

                default:
                    return new FanCurveOutcome(false, "未选择", "当前没有可用的风扇曲线通道");
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so awaiting callers see cancellation instead of a failed outcome from the
            // general catch.
            throw;
        }
        catch (Exception ex)
        {
            return new FanCurveOutcome(false, kind.ToString(), $"下发异常：{ex.GetType().Name} {ex.Message}");
        }
    }

    /// <summary>当前机型会被路由到哪个后端（只回标签，不做任何改写）。</summary>
    internal static string DescribeBackend(WelvolinHw hw) => FanCurve.FanCurveBackendFactory.Resolve(hw) switch
    {
        FanCurve.FanCurveBackendKind.Obtaza => "宝龙达本机闭环",
        FanCurve.FanCurveBackendKind.Wujie => "无界 EC 表",
        FanCurve.FanCurveBackendKind.NucUmi => "同方 EC 表（UMI/NUC）",
        FanCurve.FanCurveBackendKind.Ec => "同方 EC 表（EC 直连）",
        FanCurve.FanCurveBackendKind.Gcu => "同方 GCU",
        _ => "无",
    };

    /// <summary>把点位展开成 16 点：不足时用末点补齐，值钳在 0..100。</summary>
    private static int[]? ToDuty16(System.Collections.Generic.IReadOnlyList<int>? values)
    {
        // For example, [20, 40, 120] becomes 20, 40, then 100 repeated 14 times, because the last
        // point fills the gaps and is clamped; with more than 16 points only the first 16 are
        // used.
        if (values is null || values.Count == 0) return null;
        var result = new int[16];
        for (int i = 0; i < result.Length; i++)
        {
            int value = i < values.Count ? values[i] : values[^1];
            result[i] = Math.Clamp(value, 0, 100);
        }
        return result;
    }

    private static byte[]? ToTemps(System.Collections.Generic.IReadOnlyList<byte>? values)
    {
        if (values is null || values.Count == 0) return null;
        // The list is copied into a new array, so later changes to the caller's list do not reach
        // the backend.
        if (values.Count == 16)
        {
            var r = new byte[16];
            for (int i = 0; i < 16; i++) r[i] = values[i];
            return r;
        }
        // Any count other than 16 returns null; an 8-point axis, for example, counts as missing.
        return null;
    }

    /// <summary>宝龙达后端的固定返回：本路径不处理，交给档位应用侧。</summary>
    internal static readonly FanCurveOutcome NotHandled = new(false, "宝龙达本机", "走占空比→RPM 本机闭环，由档位应用侧处理");
}

/// <summary>
/// 一个曲线点：温度与转速。
/// </summary>
internal readonly record struct FanCurvePoint(int TempC, int Rpm);
