using System.Drawing;
using CalleVel.Contracts;

namespace CalleVel.Hardware;

/// <summary>
/// GUI 的 GCU 命令层：持有 <see cref="WelvolinHw"/>，把界面动作翻成 GCU 主题上的 SET/GET，
/// 能回读的命令等状态推送确认后才返回 true。
/// </summary>
internal sealed class WelvolinService
{
    internal enum ModeSwitchResult
    {
        Failed,
        Applied,
        Success = Applied,
        Superseded,
        WriteFail,
    }

    internal delegate bool EcReadTransport(int address, out byte value);

    /// <summary>EC 只读通道工厂（ITE 能力探测读 BIOS 项目码用）。</summary>
    internal static Func<EcReadTransport?>? EcReadTransportFactory { get; set; } =
        () => AcpiDriverEc.IsAvailable() ? AcpiDriverEc.TryReadByte : null;

    /// <summary>狂暴档的 OperatingMode。</summary>
    internal const int TurboMode = 1;

    private const string GpuOcIntentKey = "gpu_oc_intent";

    private readonly WelvolinHw? _hw;
    private int _modeSwitchSeq;

    internal WelvolinService(WelvolinHw? hw) => _hw = hw;

    internal int CurrentMode => _hw?.OperatingMode ?? -1;

    internal int CurrentGpuMode => _hw?.GpuMode ?? -1;

    internal static bool GpuOcIntentOn => AppConfig.Get(GpuOcIntentKey, 0) == 1;

    internal static void SaveGpuOcIntent(bool on)
    {
        AppConfig.Set(GpuOcIntentKey, on ? 1 : 0);
        AppConfig.Flush();
    }

    internal static bool GpuOcModeIsTurbo(WelvolinHw hw) => hw.OperatingMode == TurboMode;

    internal void MarkUserModeSwitch() => _hw?.MarkUserModeSwitch();

    private Task<bool> Set(string statusTopic, Dictionary<string, object?> payload, Func<WelvolinHw, bool> confirmed) =>
        _hw == null ? Task.FromResult(false) : _hw.SetAndConfirm(WelvolinHw.ControlTopicOf(statusTopic), payload, () => confirmed(_hw));

    private Task<bool> Get(string statusTopic) =>
        _hw == null ? Task.FromResult(false) : _hw.Publish(WelvolinHw.ControlTopicOf(statusTopic), new() { ["Action"] = "GET" });

    /// <summary>GET 后等该主题的下一条状态（最多 2 秒）。</summary>
    private async Task<bool> Refresh(string statusTopic)
    {
        var before = _hw?.StatusCount(statusTopic) ?? 0;
        if (!await Get(statusTopic).ConfigureAwait(false)) return false;
        for (var i = 0; i < 40 && _hw!.StatusCount(statusTopic) == before; i++)
            await Task.Delay(50).ConfigureAwait(false);
        return _hw!.StatusCount(statusTopic) != before;
    }

    // ── 性能档 ──
    internal async Task<ModeSwitchResult> SwitchMode(int mode)
    {
        if (_hw == null) return ModeSwitchResult.Failed;
        var seq = Interlocked.Increment(ref _modeSwitchSeq);
        _hw.MarkUserModeSwitch();
        if (!await _hw.Publish(WelvolinHw.ControlTopicOf(WelvolinHw.PerfTopic), new() { ["Action"] = "SET", ["OperatingMode"] = mode })
                .ConfigureAwait(false))
            return ModeSwitchResult.WriteFail;
        for (var i = 0; i < 60; i++)
        {
            if (seq != Volatile.Read(ref _modeSwitchSeq)) return ModeSwitchResult.Superseded;
            if (_hw.OperatingMode == mode) return ModeSwitchResult.Applied;
            await Task.Delay(50).ConfigureAwait(false);
        }
        Logger.WriteLine($"[gcu] 切模式 {mode} 未确认，回读={_hw.OperatingMode}");
        return ModeSwitchResult.Failed;
    }

    internal async Task<int> RefreshCurrentModeAsync(int fallback)
    {
        await Refresh(WelvolinHw.PerfTopic).ConfigureAwait(false);
        return CurrentMode >= 0 ? CurrentMode : fallback;
    }

    /// <summary>自定义档明细（PL1/PL2/CpuTccOffset/CustomProfileIndex …）：一次 SET，按性能状态逐项回读确认。</summary>
    internal Task<bool> SetCustomDetail(Dictionary<string, string> fields) =>
        Set(WelvolinHw.PerfTopic,
            fields.ToDictionary(kv => kv.Key, kv => (object?)(int.TryParse(kv.Value, out var n) ? n : kv.Value)),
            hw => fields.All(kv => hw.StatusText(WelvolinHw.PerfTopic, kv.Key) == kv.Value));

    internal Task<bool> SwitchTurboSubMode(bool silent) =>
        Set(WelvolinHw.PerfTopic, new() { ["TurboSubMode"] = silent ? 1 : 0 }, _ => true);

    internal Task<bool> ApplyGcuGpuOverclock(bool on, int core, int memory) =>
        Set(WelvolinHw.PerfTopic,
            new() { ["OverClockingSwitch"] = on ? 1 : 0, ["GpuCoreClockOffsetOC"] = core, ["GpuMemoryClockOffsetOC"] = memory },
            hw => hw.OcSwitch == on && (!on || (hw.GpuCoreClockOffset == core && hw.GpuMemClockOffset == memory)));

    internal async Task<bool> ApplyGpuOverclock(bool on, bool rememberIntent)
    {
        var ok = await Set(WelvolinHw.PerfTopic, new() { ["OverClockingSwitch"] = on ? 1 : 0 }, hw => hw.OcSwitch == on)
            .ConfigureAwait(false);
        if (ok && rememberIntent) SaveGpuOcIntent(on);
        return ok;
    }

    // ── 显卡模式 ──
    internal Task<bool> SwitchGpuMode(int mode, bool restartNow) =>
        Set(WelvolinHw.GpuTopic, new() { ["GpuMode"] = mode, ["Restart"] = restartNow ? 1 : 0 }, hw => hw.GpuMode == mode);

    /// <summary>不立即切换：让固件记住目标档，下次开机兑现。</summary>
    internal Task<bool> RequestGpuModeRestartAsync(int mode) =>
        Set(WelvolinHw.GpuTopic, new() { ["GpuModeAfterRestart"] = mode }, _ => true);

    internal Task RefreshGpuModeStatus() => Refresh(WelvolinHw.GpuTopic);

    /// <summary>集显直连省电模式 ON/OFF/AUTO：发 IGPU_ONLY_CONNECT_RB_* 后轮询回读，第 1/3/5 次重发。</summary>
    internal async Task<bool> SetIGpuOnlySaveMode(string mode)
    {
        if (_hw == null || IgpuOnlySaveModeDecision.ResolveActionName(mode) is not { } action
            || !IgpuOnlySaveModeDecision.TryResolveTargetMode(mode, out var target))
            return false;
        for (var attempt = 1; attempt <= 6; attempt++)
        {
            if (IgpuOnlySaveModeDecision.ShouldResendOnAttempt(attempt)
                && !await _hw.Publish(WelvolinHw.ControlTopicOf(WelvolinHw.GpuTopic), new() { ["Action"] = action }).ConfigureAwait(false))
                return false;
            await Refresh(WelvolinHw.GpuTopic).ConfigureAwait(false);
            if (IgpuOnlySaveModeDecision.IsTargetReached(_hw.IgpuOnlySaveMode, target)) return true;
        }
        Logger.WriteLine($"[igpu] {action} 未确认，回读={_hw.IgpuOnlySaveMode}");
        return false;
    }

    internal Task RecheckIgpuOnlySaveModeAsync() => Refresh(WelvolinHw.GpuTopic);

    // ── 风扇 / 快捷开关 ──
    internal Task<bool> SwitchFanBoost(bool on) =>
        Set(WelvolinHw.FanTopic, new() { ["FanBoost"] = on ? 1 : 0 }, hw => hw.FanBoost == on);

    internal Task<bool> SwitchFanRespective(bool on) =>
        Set(WelvolinHw.FanTopic, new() { ["FanRespective"] = on ? 1 : 0 }, hw => hw.FanRespective == on);

    internal Task<bool> SwitchQuick(string key, bool on) =>
        Set(WelvolinHw.QuickTopic, new() { [key] = on ? 1 : 0 }, hw => hw.QuickSwitches.TryGetValue(key, out var v) && v == on);

    internal Task<bool> SwitchUsbCharger(bool on) =>
        Set(WelvolinHw.BatteryTopic, new() { ["UsbCharger"] = on ? 1 : 0 }, hw => hw.UsbChargerSeen && hw.UsbCharger == on);

    /// <summary>USB 关机充电：EC 电平直写，回读确认后记入 AppConfig usb_charge。</summary>
    internal bool SwitchUsbViaEc(bool on)
    {
        var written = NucQuickSwitches.TrySetUsbChargingLevel(on, out var confirmed);
        if (confirmed)
        {
            AppConfig.Set("usb_charge", on ? 1 : 0);
            AppConfig.Flush();
            if (_hw != null) _hw.QuickSwitches["usb"] = on;
        }
        Logger.WriteLine($"[usb] EC 电平写 {(on ? "开" : "关")} ⇒ 写={written} 确认={confirmed}");
        return confirmed;
    }

    // ── 屏幕 ──
    internal Task<bool> SwitchAutoRefreshRate(bool on) =>
        Set(WelvolinHw.DisplayTopic, new() { ["AutoRefreshRate"] = on ? 1 : 0 }, hw => hw.AutoRefreshRate == on);

    internal Task<bool> SwitchRefreshRate(int hz) =>
        Set(WelvolinHw.DisplayTopic, new() { ["CurrentHz"] = hz }, hw => hw.CurrentHz == hz);

    internal Task<bool> SetColorCalibration(int level) =>
        Set(WelvolinHw.DisplayTopic, new() { ["ColorCalibrationMode"] = level }, hw => hw.ColorCalibrationModeSeen && hw.ColorCalibrationMode == level);

    internal Task<bool> SetDisplayEffectSwitch(bool on) =>
        Set(WelvolinHw.DisplayTopic, new() { ["DisplayEffectSwitch"] = on ? 1 : 0 }, hw => hw.DisplayEffectOn == on);

    internal Task<bool> ApplyDisplayEffectProfile(DisplayEffectProfile profile) =>
        Set(WelvolinHw.DisplayTopic, new() { ["DisplayEffectMode"] = profile.Name, ["Profile"] = profile },
            hw => hw.DisplayEffectMode == profile.Name);

    internal Task<bool> ResetDisplayEffectProfile(string mode) =>
        _hw == null ? Task.FromResult(false)
            : _hw.Publish(WelvolinHw.ControlTopicOf(WelvolinHw.DisplayTopic), new() { ["Action"] = "RESET", ["DisplayEffectMode"] = mode });

    internal Task RequestDisplayEffectStatus() => Refresh(WelvolinHw.DisplayTopic);

    // ── 灯光（topic 为 xxx/Ctrl）──
    internal Task<bool> SetLightPower(string topic, bool on) =>
        _hw == null ? Task.FromResult(false)
            : _hw.SetAndConfirm(topic, new() { ["power"] = on ? 1 : 0 }, () => _hw.LightPower(WelvolinHw.StatusTopicOf(topic)) == on);

    internal Task<bool> SetKeyboardPower(bool on) => SetLightPower("Keyboard/Ctrl", on);

    internal Task<bool> SetLightEffect(string topic, string effect, int level, int speed, string direction, Color? color, bool power)
    {
        if (_hw == null) return Task.FromResult(false);
        var payload = new Dictionary<string, object?>
        {
            ["type"] = effect, ["light"] = level, ["speed"] = speed, ["direction"] = direction, ["power"] = power ? 1 : 0,
        };
        if (color is { } c) payload["color"] = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        return _hw.SetAndConfirm(topic, payload, () => _hw.LightEffect(WelvolinHw.StatusTopicOf(topic)) == effect);
    }

    internal Task<bool> SetKeyboardEffect(string effect, int level, int speed, string direction, Color? color, bool power) =>
        SetLightEffect("Keyboard/Ctrl", effect, level, speed, direction, color, power);

    /// <summary>只改键盘亮度档，保留当前效果。</summary>
    internal Task<bool> SetKeyboardBrightnessPreservingEffect(int level) =>
        _hw == null ? Task.FromResult(false)
            : _hw.SetAndConfirm("Keyboard/Ctrl", new() { ["light"] = level }, () => _hw.KeyboardLight == level);

    /// <summary>GCU 自动关灯计时器（按分钟上报，不足一分钟进一）。</summary>
    internal void PublishKeyboardCloseTimerSeconds(int seconds) =>
        _ = _hw?.Publish("Keyboard/Ctrl", new() { ["Action"] = "SET", ["closeTimer"] = CloseTimerMinutesOf(seconds) });

    /// <summary>秒数折成 GCU 计时器的分钟数：不足一分钟进一。</summary>
    internal static int CloseTimerMinutesOf(int seconds) => seconds <= 0 ? 0 : (seconds + 59) / 60;

    internal void RequestLightStatus(string topic) => _ = _hw?.Publish(topic, new() { ["Action"] = "GET" });

    /// <summary>开机欢迎灯效：键盘切彩虹，调用方随后恢复各路灯效。</summary>
    internal Task<bool> TriggerWelcomeAsync(string reason)
    {
        Logger.WriteLine("[light] GCU 欢迎灯效：" + reason);
        return SetKeyboardEffect("Rainbow", 4, 3, "None", null, true);
    }

    // ── 液冷 ──
    internal Task<bool> RefreshLiquidCoolingStatus() => Refresh(WelvolinHw.LiquidTopic);

    internal Task<bool> SwitchLcPump(int profile) =>
        Set(WelvolinHw.LiquidTopic, new() { ["PumpControl"] = profile }, hw => hw.LcPumpControl == profile);

    internal Task<bool> SwitchLcFan(int profile) =>
        Set(WelvolinHw.LiquidTopic, new() { ["FanControl"] = profile }, hw => hw.LcFanControl == profile);

    internal Task<bool> SwitchLcFanAuto() =>
        Set(WelvolinHw.LiquidTopic, new() { ["AutoMode"] = 1 }, hw => hw.LcAutoMode);

    internal Task<bool> LcApplyLightProfile(string profile, Color color, bool persist, bool mirrorHead) =>
        Set(WelvolinHw.LiquidTopic,
            new()
            {
                ["LightProfile"] = profile, ["LedRed"] = color.R, ["LedGreen"] = color.G, ["LedBlue"] = color.B,
                ["Persist"] = persist ? 1 : 0, ["MirrorHead"] = mirrorHead ? 1 : 0,
            },
            hw => hw.LcLedRed == color.R && hw.LcLedGreen == color.G && hw.LcLedBlue == color.B);
}
