using System.Drawing;
using CalleVel.Gpu;
using CalleVel.Mode;

namespace CalleVel.Hardware;

/// <summary>GCU 之外的本机路径（宝龙达 WMI、EC、NVAPI）与带回读的 GCU 命令。</summary>
internal sealed partial class WelvolinHw
{
    private CancellationTokenSource? _rainbow;
    private bool _pl4DoubleUnit;

    /// <summary>宝龙达最近一次确认生效的强冷状态（只在内存里，不持久化）。</summary>
    internal static bool FanBoostActive { get; private set; }

    /// <summary>最近一次载入宝龙达风扇曲线的档位；null = 按当前存档。</summary>
    internal static string? CurrentFanCurveModeId { get; private set; }

    /// <summary>ITE 灯控能力字节（按 BIOS 项目码按需探测）。</summary>
    internal IteLightingCapability? IteCapability => IteCapabilityProbe.Get(BiosProjectId ?? Capabilities.ProjectId);

    /// <summary>EC Logo 灯寄存器可读 ⇒ 有无 Logo 的证据；读不到 ⇒ null。</summary>
    internal bool? EcLogoEvidence => AcpiDriverEc.TryReadByte(EcLogoLight.RgbControlAddress, out var b) ? b != 0xFF : null;

    // ── 风扇 ──
    internal Task<bool> SetFanCurve(int fan, int[] duty, byte[]? upTemps)
    {
        var prefix = fan == 0 ? "Cpu" : "Gpu";
        var payload = new Dictionary<string, object?> { ["Action"] = "SET_FAN_SPEED_CURVE_SETTING", [prefix + "CurveDuty"] = duty };
        if (upTemps != null) payload[prefix + "CurveUpT"] = upTemps.Select(t => (int)t).ToArray();
        return Publish(ControlTopicOf(FanTopic), payload);
    }

    /// <summary>GCU 上报的出厂默认曲线（CPU 温度轴/占空比、GPU 温度轴/占空比）。</summary>
    internal bool TryGetBuiltInDefaultFanCurve(out byte[] cpuTemps, out byte[] cpuDuties, out byte[] gpuTemps, out byte[] gpuDuties)
    {
        cpuTemps = Bytes(FanTopic, "CpuDefaultCurveUpT");
        cpuDuties = Bytes(FanTopic, "CpuDefaultCurveDuty");
        gpuTemps = Bytes(FanTopic, "GpuDefaultCurveUpT");
        gpuDuties = Bytes(FanTopic, "GpuDefaultCurveDuty");
        return cpuTemps.Length > 0 && cpuDuties.Length > 0 && gpuTemps.Length > 0 && gpuDuties.Length > 0;
    }

    internal bool TryReadFanSpeedsViaBackend(out int first, out int second)
    {
        first = second = -1;
        if (ObtazaWmi?.TryReadFanSpeeds(out var speeds) != true) return false;
        first = speeds.First;
        second = speeds.Second;
        return true;
    }

    internal bool TryReadWujieEcFanSpeeds(out int main, out int secondary)
    {
        WujieFanEc.TryReadState(out _, out _, out _, out _, out main, out secondary, out _);
        return main >= 0 && secondary >= 0;
    }

    /// <summary>GCU 风扇状态新鲜时用 GCU 转速，否则读 EC 转速寄存器（0x0464/0x046C）。</summary>
    internal bool TryReadGcuEcFanSpeeds(out int main, out int secondary)
    {
        if (IsGcuConnected && IsFanInfoFresh(5000) && CpuFanRpm >= 0)
        {
            main = CpuFanRpm;
            secondary = GpuFanRpm;
            return true;
        }
        return TryReadWujieEcFanSpeeds(out main, out secondary);
    }

    /// <summary>EC 强冷：0x0751 bit6，写后回读。</summary>
    internal bool TrySetEcFanBoost(bool on, out bool confirmed)
    {
        confirmed = false;
        if (!AcpiDriverEc.TryReadByte(0x751, out var v)) return false;
        var want = on ? v | 0x40 : v & ~0x40;
        if (!AcpiDriverEc.TryWriteByte(0x751, want)) return false;
        confirmed = AcpiDriverEc.TryReadByte(0x751, out var back) && ((back & 0x40) != 0) == on;
        Logger.WriteLine($"[fan] EC 强冷 {(on ? "开" : "关")} ⇒ 回读{(confirmed ? "一致" : "不一致")}");
        return true;
    }

    /// <summary>宝龙达：两路最大风扇开关同开同关，回读确认后记入 <see cref="FanBoostActive"/>。</summary>
    internal bool TrySetFanBoostViaBackend(bool on, out bool confirmed)
    {
        confirmed = false;
        var wmi = ObtazaWmi;
        if (wmi == null) return false;
        var ok = wmi.TrySetFanManualSwitch(0, on) & wmi.TrySetFanManualSwitch(1, on);
        confirmed = wmi.TryReadFanManualSwitches(out var a, out var b) && a == on && b == on;
        if (confirmed) FanBoostActive = on;
        Logger.WriteLine($"[fan] 宝龙达强冷 {(on ? "开" : "关")} ⇒ 写={ok} 确认={confirmed}");
        return ok;
    }

    internal ObtazaFanCurveSettings LoadObtazaFanCurve(string? modeId = null)
    {
        if (modeId == null) return ObtazaFanCurveStore.Load(FanRpmPercentDisplayMax);
        CurrentFanCurveModeId = modeId;
        return ObtazaFanCurveStore.LoadForMode(modeId, FanRpmPercentDisplayMax, out _);
    }

    /// <summary>启动后按记忆（AppConfig fanboost_quick）对齐强冷，清掉上次运行留下的强冷状态。</summary>
    internal void RunDeferredFanStartupCleanup()
    {
        var want = AppConfig.Get("fanboost_quick", 0) == 1;
        if (UsesObtaza)
        {
            TrySetFanBoostViaBackend(want, out _);
            ObtazaFanCurveApply.ApplySaved(this, PerfModeStore.ActiveModeId);  // 清掉强冷后风扇交回当前档存的曲线
            return;
        }
        if (IsGcuConnected && FanBoost != want)
            _ = SetAndConfirm(ControlTopicOf(FanTopic), new() { ["FanBoost"] = want ? 1 : 0 }, () => FanBoost == want);
    }

    // ── 显卡 ──
    /// <summary>宝龙达 VDisplay 显卡模式（0 混合 / 1 独显），写后回读。</summary>
    internal bool TrySetGpuModeViaBackend(int mode, out bool confirmed)
    {
        confirmed = false;
        var wmi = ObtazaWmi;
        if (wmi == null || !wmi.TrySetGpuMode(mode)) return false;
        confirmed = wmi.TryReadGpuMode(out var back) && back == mode;
        return true;
    }

    internal bool GpuOverclockEnabled => IsGcuConnected ? OcSwitch : AppConfig.Get("direct_gpu_oc_on", 0) == 1;

    /// <summary>无 GCU 时的直写超频通道（NVAPI P0 偏移）是否可用。</summary>
    internal bool EnsureDirectGpuOverclock() => NvapiPStates.TryGetP0Offsets(out _, out _);

    internal bool TryGetDirectGpuOverclockReadback(out int core, out int memory) => NvapiPStates.TryGetP0Offsets(out core, out memory);

    /// <summary>直写超频字段（OverClockingSwitch / GpuCoreClockOffsetOC / GpuMemoryClockOffsetOC）：记入 AppConfig，开关开着就立即写 NVAPI。</summary>
    internal bool TrySetDirectGpuOverclockField(string field, int value)
    {
        var key = field switch
        {
            "OverClockingSwitch" => "direct_gpu_oc_on",
            "GpuCoreClockOffsetOC" => "direct_gpu_oc_core",
            "GpuMemoryClockOffsetOC" => "direct_gpu_oc_mem",
            _ => null,
        };
        if (key == null) return false;
        AppConfig.Set(key, value);
        AppConfig.Flush();
        return key == "direct_gpu_oc_on" && value == 0
            ? NvapiPStates.TrySetP0Offsets(0, 0, out _, out _)
            : !GpuOverclockEnabled || RestoreDirectGpuOverclockProfile();
    }

    internal bool RestoreDirectGpuOverclockProfile() =>
        NvapiPStates.TrySetP0Offsets(AppConfig.Get("direct_gpu_oc_core", 0), AppConfig.Get("direct_gpu_oc_mem", 0), out _, out _);

    // ── 电池 ──
    internal Task<bool> SetBatteryProtection(int mode) =>
        SetAndConfirm(ControlTopicOf(BatteryTopic), new() { ["BatteryProtection"] = mode }, () => BatteryProtection == mode);

    // ── PL4 单位 ──
    internal void SetPl4UnitDouble(bool doubleUnit) => _pl4DoubleUnit = doubleUnit;

    internal string Pl4Diagnostic() =>
        $"GCU PL4={Pl4} · EC 单位={(_pl4DoubleUnit ? 2 : 1)}W/LSB · 折算={(Pl4 < 0 ? "-" : (Pl4 * (_pl4DoubleUnit ? 2 : 1)).ToString())}W";

    // ── 宝龙达灯光 ──
    internal bool TryReadLogoLightViaBackend(out bool on)
    {
        on = false;
        return ObtazaWmi?.TryReadLogoLight(out on) == true;
    }

    /// <summary>宝龙达键盘灯：开关、模式、亮度、颜色（ARGB）。</summary>
    internal bool TryReadKeyboardLightingViaBackend(out bool on, out int mode, out int brightness, out int colorArgb)
    {
        on = false;
        mode = brightness = colorArgb = -1;
        var wmi = ObtazaWmi;
        if (wmi == null || !wmi.TryReadByteChecked(ObtazaWmi.Function.RgbKeyboardStatus, out var status)) return false;
        on = status != 0;
        if (wmi.TryReadByteChecked(ObtazaWmi.Function.RgbKeyboardMode, out var m)) mode = m;
        if (wmi.TryReadByteChecked(ObtazaWmi.Function.RgbKeyboardBrightness, out var b)) brightness = b;
        if (wmi.TryReadBytesChecked(ObtazaWmi.Function.RgbKeyboardColor, 3, out var c) && c is { Length: >= 3 })
            colorArgb = Color.FromArgb(c[0], c[1], c[2]).ToArgb();
        return true;
    }

    /// <summary>宝龙达键盘亮度上限校准（30 系读 EC 0x1807 档位）；只做一次。</summary>
    internal KeyboardLightingCalibration? KeyboardCalibration { get; private set; }

    internal void EnsureKeyboardLightingCalibration()
    {
        if (KeyboardCalibration != null || !UsesObtaza) return;
        var declared = ObtazaProfile.BrightnessMax(DgpuGeneration);
        KeyboardCalibration = IsObtaza30Series && KeyboardEcBrightness.TryReadCurrentLevel(out var level)
            ? KeyboardLightingCalibration.FromProbe(declared, 3, $"EC 0x1807 可读（当前档位={level}）")
            : KeyboardLightingCalibration.Conservative(declared, "EC 0x1807 不可用");
        Logger.WriteLine("[kbd] 键盘灯校准：" + KeyboardCalibration.Detail);
    }

    internal bool IsKeyboardRainbowRunning => _rainbow is { IsCancellationRequested: false };

    /// <summary>宝龙达软件彩虹：后台按色相轮换写键盘颜色，直到取消或释放。</summary>
    internal void StartKeyboardRainbow(byte brightness, CancellationToken ct)
    {
        var wmi = ObtazaWmi;
        if (wmi == null) return;
        _rainbow?.Cancel();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
        _rainbow = cts;
        wmi.TrySetKeyboardBrightness(brightness);
        _ = Task.Run(async () =>
        {
            try
            {
                for (var hue = 0; !cts.IsCancellationRequested; hue = (hue + 6) % 360)
                {
                    var (r, g, b) = Hue(hue);
                    wmi.TrySetKeyboardColor(r, g, b);
                    await Task.Delay(120, cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            finally { cts.Cancel(); }
        });
    }

    private static (byte R, byte G, byte B) Hue(int degrees)
    {
        var x = (byte)(255 * (60 - Math.Abs(degrees % 120 - 60)) / 60);
        return (degrees / 60) switch
        {
            0 => (255, x, 0),
            1 => (x, 255, 0),
            2 => (0, 255, x),
            3 => (0, x, 255),
            4 => (x, 0, 255),
            _ => (255, 0, x),
        };
    }
}
