using System.Threading;
using CalleVel.Mode;

namespace CalleVel.Hardware;

/// <summary>
/// 宝龙达风扇曲线：按档存 RPM 曲线（<see cref="ObtazaFanCurveStore"/>）。当前档开着软件闭环时，本机每个周期读温度、
/// 按曲线与滞回（<see cref="FanCurveDecider"/>）算目标转速，经 WMI 最大风扇开关 + 目标值下发；闭环关闭则把风扇交还固件。
/// 通道 1 = CPU（主散热），通道 0 = GPU；双风扇联动时两路取较高转速。
/// </summary>
internal static class ObtazaFanCurveApply
{
    private static readonly object Gate = new();
    private static Timer? _loop;
    private static string? _loopModeId;

    /// <summary>
    /// The curve file is saved first, then the mode settings, then the curve is pushed. Point
    /// arrays are cut to the channel point counts. The result is Pending when modeId is not the
    /// active mode.
    /// </summary>
    internal static FanCurveApplyOutcome SaveAndApply(WelvolinHw? hw, string modeId, int[] cpu, int[] gpu,
        int[] cpuTemps, int[] gpuTemps, bool push, bool loopOn, bool syncOn)
    {
        if (hw == null) return new(FanCurveApplyStatus.SaveFailed, "硬件不可用");
        if (WelvolinHw.FanBoostActive) return new(FanCurveApplyStatus.Blocked, "强冷进行中", true);
        int fullRpm = FullRpm(hw);
        var settings = new ObtazaFanCurveSettings
        {
            Enabled = loopOn,
            SyncEnabled = syncOn,
            MaxRpm = fullRpm,
            Channel0Temperatures = gpuTemps.Take(ObtazaFanCurveSettings.GpuPointCount).ToArray(),
            Channel0Rpms = ObtazaFanCurveSettings.DutiesToRpms(gpu, fullRpm, ObtazaFanCurveSettings.GpuPointCount),
            Channel1Temperatures = cpuTemps.Take(ObtazaFanCurveSettings.CpuPointCount).ToArray(),
            Channel1Rpms = ObtazaFanCurveSettings.DutiesToRpms(cpu, fullRpm, ObtazaFanCurveSettings.CpuPointCount),
        };
        if (!ObtazaFanCurveStore.SaveForMode(modeId, settings, out string path))
            return new(FanCurveApplyStatus.SaveFailed, "写入 " + path + " 失败");
        // `with` keeps the mode's other settings unchanged.
        PerfModeStore.SaveSettings(modeId, PerfModeStore.LoadSettings(modeId) with { CpuFanDuty = cpu, GpuFanDuty = gpu, FanCurveOn = push });
        if (!push) return new(FanCurveApplyStatus.SavedOnly);
        if (!string.Equals(modeId, PerfModeStore.ActiveModeId, StringComparison.Ordinal)) return new(FanCurveApplyStatus.Pending);
        return Run(hw, modeId, settings)
            ? new(FanCurveApplyStatus.Applied)
            : new(FanCurveApplyStatus.WriteFailed, "宝龙达 WMI 不可用");
    }

    /// <summary>切档后 / 开机：当前档存了开着、随档下发的曲线（恢复默认会清掉档里的曲线）就启动软件闭环；强冷中或没有曲线时不动风扇。</summary>
    internal static void ApplySaved(WelvolinHw? hw, string modeId)
    {
        // Fans are left alone unless a saved file exists, it is enabled, FanCurveOn is true and a
        // CPU duty is set.
        if (hw is not { UsesObtaza: true } || WelvolinHw.FanBoostActive) return;
        var settings = ObtazaFanCurveStore.LoadForMode(modeId, FullRpm(hw), out bool saved);
        var perf = PerfModeStore.LoadSettings(modeId);
        if (!saved || !settings.Enabled || perf.FanCurveOn != true || perf.CpuFanDuty == null) return;
        Logger.WriteLine($"[obtaza-fan] 档 {modeId} 存有开启的曲线 ⇒ 启动软件闭环：{Run(hw, modeId, settings)}");
    }

    /// <summary>停掉软件闭环（不再写目标转速）；风扇交还固件由调用方做。</summary>
    internal static void Stop()
    {
        lock (Gate)
        {
            _loop?.Dispose();
            _loop = null;
        }
    }

    private static int FullRpm(WelvolinHw hw) => hw.FanRpmPercentDisplayMax > 0 ? hw.FanRpmPercentDisplayMax : ObtazaFanCurveSettings.DefaultFullRpm;

    /// <summary>（重）启闭环；闭环关闭时停掉并把两路风扇交还固件。</summary>
    private static bool Run(WelvolinHw hw, string modeId, ObtazaFanCurveSettings settings)
    {
        lock (Gate)
        {
            // Stop takes the same lock, which is re-entrant here. Stopping first makes sure at
            // most one timer runs.
            Stop();
            var wmi = hw.ObtazaWmi;
            if (wmi == null) return false;
            // Both fans are switched even if the first call fails. Switching off hands control
            // back to the firmware.
            bool manual = wmi.TrySetFanManualSwitch(ObtazaProfile.FanTypeLarge, settings.Enabled)
                          & wmi.TrySetFanManualSwitch(ObtazaProfile.FanTypeSmall, settings.Enabled);
            Logger.WriteLine($"[obtaza-fan] 软件闭环 {(settings.Enabled ? "启动" : "关闭，风扇交还固件")}：档 {modeId} · 手动开关写入={manual}");
            if (!settings.Enabled) return manual;
            var cpuPoints = FanCurveEngine.BuildPoints(settings.Channel1Temperatures, settings.Channel1Rpms);
            var gpuPoints = FanCurveEngine.BuildPoints(settings.Channel0Temperatures, settings.Channel0Rpms);
            FanCurveDecider cpuDecider = new(), gpuDecider = new();
            _loopModeId = modeId;
            // A due time of 0 makes the first tick run at once. New deciders per run reset the
            // hysteresis state.
            _loop = new Timer(_ => Tick(wmi, modeId, settings, cpuPoints, gpuPoints, cpuDecider, gpuDecider),
                null, 0, settings.IntervalMs);
            return manual;
        }
    }

    private static void Tick(ObtazaWmi wmi, string modeId, ObtazaFanCurveSettings s,
        FanCurvePoint[] cpuPoints, FanCurvePoint[] gpuPoints, FanCurveDecider cpuDecider, FanCurveDecider gpuDecider)
    {
        try
        {
            if (!string.Equals(modeId, PerfModeStore.ActiveModeId, StringComparison.Ordinal))
            {
                lock (Gate)
                {
                    // This stops the loop only if it still belongs to this mode, so a newer loop
                    // started for another mode keeps running.
                    if (string.Equals(_loopModeId, modeId, StringComparison.Ordinal)) Stop();
                }
                Logger.WriteLine($"[obtaza-fan] 档位已离开 {modeId} ⇒ 软件闭环停止");
                return;
            }
            if (WelvolinHw.FanBoostActive) return;
            int cpuTemp = wmi.TryReadCpuTemperature(out int vendorTemp) ? vendorTemp : HardwareControl.cpuTemp;
            // GPU temperature falls back to the CPU value. Ticks without a positive CPU reading
            // write nothing.
            int gpuTemp = NvmlHelper.GetGpuTemperature() is { } nv ? (int)Math.Round(nv) : cpuTemp;
            if (cpuTemp <= 0) return;
            // The non-short-circuit | lets both deciders update on every tick. Speeds are written
            // only when either one changes.
            bool changed = cpuDecider.Decide(cpuPoints, cpuTemp, s.EffectiveMinRpm, s.MaxRpm, s.HysteresisC) != null
                           | gpuDecider.Decide(gpuPoints, gpuTemp, s.EffectiveMinRpm, s.MaxRpm, s.HysteresisC) != null;
            if (!changed) return;
            int cpuRpm = cpuDecider.LastRpm, gpuRpm = gpuDecider.LastRpm;
            if (s.SyncEnabled) cpuRpm = gpuRpm = Math.Max(cpuRpm, gpuRpm);
            // Channel 1 is the CPU fan and channel 0 is the GPU fan.
            wmi.TrySetMaxFanSpeed(1, (byte)FanCurveEngine.ToUnits100Rpm(cpuRpm));
            wmi.TrySetMaxFanSpeed(0, (byte)FanCurveEngine.ToUnits100Rpm(gpuRpm));
        }
        catch (Exception ex)
        {
            // The timer keeps running after an exception. The error is logged at most once per 60
            // s.
            Logger.WriteLineThrottled("obtaza-fan-loop", "[obtaza-fan] 软件闭环异常：" + ex.Message, 60000);
        }
    }
}
