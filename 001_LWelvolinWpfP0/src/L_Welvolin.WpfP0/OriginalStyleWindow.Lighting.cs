/*
 * Keeps the keyboard, lightbar, logo, hinge and sync light channels in step across the UI
 * switches, the saved per-channel settings and the hardware. Hardware state events are queued onto
 * the dispatcher, where they resync the switches or show a performance-mode OSD. Periodic calls
 * reconcile the GCU idle timer and keep the keyboard light alive. Startup restore and capability
 * warmup run as background tasks, each tagged with a generation counter so that a newer schedule
 * makes older ones stop. Click handlers record the request, disable the switch while the lighting
 * service applies it, then roll the switch back or save the intent. The shared flag
 * _syncingLighting makes handlers ignore IsChecked changes set by the code itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using FormsApp = System.Windows.Forms.Application;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.Contracts;
using CalleVel.Hardware;
using CalleVel.Gpu;
using Microsoft.Win32;

namespace L_Welvolin.WpfP0;

public partial class OriginalStyleWindow
{
    /// <summary>
    /// Compares the UI idle timeout in seconds with the backend's close timer in minutes, and
    /// pushes the hardware idle timer again when LightingIdleTimerPolicy.Matches says they differ.
    /// </summary>
    private void ReconcileGcuLightIdleTimer(int timeoutSeconds)
    {
        const long ReconcileDebounceMs = 10000;
        var now = Environment.TickCount64;
        // The check timestamp is stored before any comparison. A push that changes nothing is
        // therefore not repeated until another 10000 ms have passed.
        if (now - _gcuIdleTimerCheckedTick < ReconcileDebounceMs) return;
        _gcuIdleTimerCheckedTick = now;

        // A missing probe, a missing Hw or a negative reading all become -1, which is treated as
        // "unknown".
        var backendMinutes = _backendProbe?.Hw?.CloseTimerMinutes ?? -1;
        var backendUnknown = backendMinutes < 0;
        // This value is used only in the log text. For example, 5 minutes is logged as 300
        // seconds.
        var backendSeconds = backendUnknown ? -1 : backendMinutes * 60;
        var hardwareMatches = LightingIdleTimerPolicy.Matches(timeoutSeconds, backendMinutes);
        if (hardwareMatches)
        {
            // A match also counts as pushed. A later unknown reading in the same run then returns
            // early instead of pushing.
            _gcuIdleTimerPushedThisRun = true;
            return;
        }
        // 后端读数"未知"不算不一致：本次运行已补发过一次就不再反复覆盖；
        // 真不一致（有限值与界面值不同）照旧补发。
        if (_gcuIdleTimerPushedThisRun && backendUnknown)
        {
            return;
        }

        Logger.WriteError(
            $"[light-idle] GCU 计时器与界面不一致（后端 {(backendUnknown ? "未知" : $"{backendSeconds} 秒")} · 界面 {timeoutSeconds} 秒）⇒ 补发档位");
        // When _services is null nothing is sent, but the flag below is still set, so unknown
        // readings stop triggering pushes.
        _services?.Lighting.ApplyHardwareLightIdleTimer();
        _gcuIdleTimerPushedThisRun = true;
    }
    /// <summary>
    /// Acts only on every eighth call. It relights only when two successful readbacks in a row show
    /// on and then off. For example, readings true then false relight the keyboard, but null then
    /// false only record false.
    /// </summary>
    private void MaybeKeepAliveKeyboardLight()
    {
        if (++_lightingKeepAliveTicks < 8) return;
        _lightingKeepAliveTicks = 0;
        // The counter is reset before this check, so the every-eighth cadence keeps running while
        // the probe is missing or lighting is idle-suspended.
        if (_backendProbe == null || _lightingIdleSuspended) return;
        // 固件自己管键盘灯热键时不做保活。
        if (EcKeyboardLight.HotkeyByFirmware)
        {
            // Clearing the last reading stops an off reading taken after firmware control ends
            // from counting as a transition.
            _lightingKeepAliveLastOn = null;
            return;
        }
        // 开关为关：不保活。
        var intendedOff = KeyboardLightSwitch.IsChecked != true;
        if (intendedOff)
        {
            _lightingKeepAliveLastOn = null;
            return;
        }
        // A failed or unavailable readback leaves _lightingKeepAliveLastOn unchanged, so the next
        // successful read is compared with the older value.
        if (_services?.Lighting.TryReadKeyboardPowerReadback(out var powerOn) != true)
            return;
        var wasOn = _lightingKeepAliveLastOn;
        _lightingKeepAliveLastOn = powerOn;
        if (powerOn || wasOn != true) return;
        Logger.WriteError("[light] 保活：键盘灯被外部关闭（自动关灯=关闭）⇒ 重新点亮");
        // 按保存的档位与亮度重新下发。
        ApplyKeyboardLightAsync(false, false);
    }

    /// <summary>
    /// Does nothing when the current hardware object is the same reference as the one already
    /// hooked. Otherwise it unhooks, records the new object, and hooks only when it is non-null. A
    /// null object leaves the handlers detached.
    /// </summary>
    private void HookHardwareState()
    {
        var hw = WpfBackend.HwOrProgram;
        if (ReferenceEquals(_stateHookedHw, hw)) return;
        WpfBackend.UnhookHwStateChanged(hw,
            OnHardwareLightingStateChanged, OnHardwareModeChanged);
        _stateHookedHw = hw;
        if (hw != null)
            WpfBackend.HookHwStateChanged(
                OnHardwareLightingStateChanged, OnHardwareModeChanged);
    }

    // GCU 推来的状态变化：键盘/灯条一变，UI 就跟随。
    private void OnHardwareLightingStateChanged(string topic)
    {
        // The topic match is a case-insensitive substring test, so a topic such as
        // "HidLightbar_Logo/Status" also triggers a resync. The sync itself is queued onto the UI
        // dispatcher.
        if (string.IsNullOrEmpty(topic)
            || (topic.IndexOf("Keyboard", StringComparison.OrdinalIgnoreCase) < 0
                && topic.IndexOf("Lightbar", StringComparison.OrdinalIgnoreCase) < 0))
            return;
        Dispatcher.BeginInvoke(new Action(SyncLightSwitchesFromHardware));
    }

    // GCU 推来的性能模式变化：自己切模式时或刚弹过 OSD 时不重复提示。
    private void OnHardwareModeChanged(int operatingMode)
    {
        // The async lambda runs as an Action, so any exception is swallowed by the catch below.
        // operatingMode is only logged; the OSD shows the mode resolved from the probe after a 120
        // ms wait.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                await Task.Delay(120);
                var probe = _backendProbe;
                var hw = probe?.Hw;
                if (probe == null || hw == null
                    || !WpfBackend.MachineGcuConnected || WpfBackend.MachineIsObtaza
                    || WpfBackend.MachineIsNucUmiFamily)
                    return;
                // Skips the OSD while the app's own mode switch is running or a mode is pending
                // (_pendingMode >= 0).
                if (_modeSwitchInFlight || _pendingMode >= 0) return;
                // Skips for 1800 ms after the app's own mode-switch OSD and for 600 ms after the
                // last OSD from this path.
                if (Environment.TickCount64 - _lastSwitchModeOsdTick < 1800
                    || Environment.TickCount64 - _lastPerfKeyOsdTick < 600)
                    return;
                var newMode = ResolveDisplayMode(probe);
                if (newMode < 0) return;
                // Stamping this tick means a burst of mode events within 600 ms produces only one
                // OSD.
                _lastPerfKeyOsdTick = Environment.TickCount64;
                _lastObservedGcuMode = newMode;
                OsdService.Show(string.Empty, WpfStrings.OsdPerformance, ModeOsdName(newMode));
                Logger.WriteError($"[perfkey] GCU ModeChanged={operatingMode} ⇒ OSD={newMode}");
                RefreshFromBackend();
            }
            catch { }
        }));
    }
    private void ScheduleCapabilityWarmup()
    {
        // Incrementing the generation makes any earlier warmup task see a mismatch and stop
        // applying its results.
        var generation = ++_capabilityWarmupGeneration;
        // GCU 预热期间观测窗口更长
        var delays = WpfBackend.GcuWarmupActive
            ? new[] { 5, 15, 30, 60, 120, 300 }
            : new[] { 5, 15, 30, 60 };
        _ = Task.Run(async () =>
        {
            // Waits at most 15 × 200 ms = 3 s for the OEM tier seed before refreshing.
            for (var w = 0; w < 15 && CalleVel.HardwareProbe.OemTierSeedBusy; w++)
                await Task.Delay(200);
            var probe = await BackendService.RefreshCapabilitiesAsync(delays, () =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (generation == _capabilityWarmupGeneration && _backendProbe != null)
                        ApplyBackendCapabilityChange(_backendProbe);
                });
                return generation != _capabilityWarmupGeneration;
            });
            // The generation is checked again here and again on the dispatcher, because a newer
            // schedule can start between the two checks.
            if (probe == null || generation != _capabilityWarmupGeneration) return;
            await Dispatcher.InvokeAsync(() =>
            {
                if (generation != _capabilityWarmupGeneration || _backendProbe == null) return;
                ApplyBackendCapabilityChange(_backendProbe);
            });
        });
    }
    private void ScheduleLightingReassert()
    {
        // Works as a debounce: only the latest call runs the restore. For example, calls at t=0
        // and t=1000 ms wake at 1500 and 2500; the first sees a stale generation and exits.
        var generation = ++_lightingReassertGeneration;
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500);
            if (generation != _lightingReassertGeneration || _backendProbe == null) return;
            await Dispatcher.InvokeAsync(async () =>
            {
                // The generation is checked again on the UI thread, because another reassert may
                // have been scheduled while this call was being queued.
                if (generation != _lightingReassertGeneration) return;
                await RestoreLightingOnStartupAsync();
            });
        });
    }

    private async Task RestoreLightingOnStartupAsync()
    {
        // Runs only when the lighting port is the concrete LightingService. Whether the lightbar
        // and logo are one physical strip is passed in, so the service can treat them as one.
        var port = _services?.Lighting as LightingService;
        if (port == null) return;
        var outcome = await port.RestoreChannelsOnStartAsync(IsSamePhysicalLightbar());
        for (var i = 0; i < outcome.Results.Length; i++)
        {
            var result = outcome.Results[i];
            // When the result carries a power intent, the channel's UI follows it first. A channel
            // that still needs its rainbow resumed goes to the hardware-brightness path and skips
            // the OSD below.
            if (result.PowerOn is { } intent)
            {
                SyncLightChannelUi(result.Topic, intent);
                if (result.NeedsRainbowResume && ChannelEffectIs(result.Topic, "Rainbow"))
                {
                    RestoreRainbowWithHardwareBrightness(result.Topic, $"启动兜底:{i}");
                    continue;
                }
            }

            // A channel restored as off only gets an "Off" OSD and skips the renderer and colour
            // handling.
            if (result.PowerOn == false)
            {
                OsdService.Show(LightChannelGlyph(result.Topic), LightChannelTitle(result.Topic), StateEnglishOff);
                continue;
            }
            // Maps the result index to a renderer: index 2 is the hinge, 3 is sync, and anything
            // else, such as 0 or 1, is the lightbar. This relies on the order of outcome.Results.
            var lightRainbowResume = i switch
            {
                2 => LightHinge,
                3 => LightSync,
                _ => LightBar
            };
            // Restarts the software rainbow only when the GCU reports the lights lit, the saved
            // effect is Rainbow with no fixed colour, and the renderer's RainbowEncrypted['F'] and
            // RainbowProBeyondEc checks both return false.
            if (outcome.GcuLit == true
                && ChannelEffectIs(result.Topic, "Rainbow")
                && result.HexColor is null
                && lightRainbowResume != null
                && !lightRainbowResume.RainbowEncrypted['F']
                && !lightRainbowResume.RainbowProBeyondEc())
            {
                _ = lightRainbowResume.StartLightRainbow();
                Logger.WriteError(
                    $"[light] 启动：宿主却亮着 ⇒ 渲染器恢复彩虹 ch={lightRainbowResume.Channel} fmt={lightRainbowResume.RainbowFormat}");
            }
            // The OSD shows either the formatted saved colour or the sustained-colour label,
            // followed by the effect code.
            if (result.HexColor != null || result.SingleZoneColor)
                OsdService.Show(LightChannelGlyph(result.Topic), LightChannelTitle(result.Topic),
                    (result.HexColor != null ? FormatColor(result.HexColor) : LightColorSustained) + " · " + result.EffectCode);
        }
        if (outcome.NeedsObtazaRainbowResume)
            TryResumeObtazaRainbow("开机灯效恢复");
        if (outcome.SawUnknownTopic)
            RefreshFromBackend();
        // 开机后补发一次灯光空闲计时器
        if (IsGcuSustainedBoot() && LoadLightChannelSettings("NormalStatus").LightIdle is { } bootIdle)
            RestoreGcuBootIdleTimerAsync(bootIdle);
    }

    /// <summary>
    /// Restarts the software keyboard rainbow on Obtaza machines only when it is not already
    /// running, the saved keyboard effect is Rainbow, the keyboard is not explicitly off, and the
    /// hardware reports it on.
    /// </summary>
    private void TryResumeObtazaRainbow(string reason)
    {
        var hw = _backendProbe?.Hw;
        if (hw == null || !WpfBackend.MachineIsObtaza || hw.IsKeyboardRainbowRunning) return;
        if (_services?.Lighting.ChannelEffectIs("Keyboard/Ctrl", "Rainbow") != true) return;
        // 键盘灯被明确关掉时不接彩虹
        var rgb = WpfBackend.EnsurePerKeyRgb();
        if (rgb is { KbPowerExplicitOff: true }) return;
        // 硬件状态优先于配置：不亮着就没彩虹可接
        if (!hw.TryReadKeyboardLightingViaBackend(out var hwOn, out _, out var hwBrightness, out _)
            || !hwOn)
            return;
        // On Gen30 dGPU machines, a brightness of 0 read through the backend is replaced by the EC
        // brightness reading.
        if (hwBrightness <= 0 && WpfBackend.DgpuGeneration == DgpuGenerationKind.Gen30)
            WpfBackend.ReadEcKeyboardBrightness(out hwBrightness);  // 读不到则退 EC
        if (hwBrightness <= 0) return;
        // max is at least 1, and brightness is clamped to [1, max] before the byte cast. For
        // example, a reading of 5 with max 3 starts the rainbow at 3.
        var max = Math.Max(1, WpfBackend.KeyboardBrightnessMax());
        hw.StartKeyboardRainbow((byte)Math.Clamp(hwBrightness, 1, max), CancellationToken.None);
        Logger.WriteError($"[light] 宝龙达启动：{reason} 软件彩虹恢复（硬件亮着 · 亮度={hwBrightness}）");
    }
    private async Task RestoreSavedChannelAsync(string topic, CheckBox powerSwitch)
    {
        // The forced-restore flag is consumed here. When it was set, prompts are silenced only
        // while the core restore runs. The finally block resets _silentOswOnce to false even if
        // the core call throws.
        var suppressPrompt = ConsumeForcedRestore();
        if (suppressPrompt) _silentOswOnce = true;
        try
        {
            await RestoreSavedChannelCoreAsync(topic, powerSwitch);
        }
        finally
        {
            _silentOswOnce = false;
        }
    }

    private static bool IsSamePhysicalLightbar()
    {
        // Returns false when deduplication is off, when the logo light is supported on its own,
        // when either fingerprint is null, or when the shared fingerprint is the all-dash
        // placeholder. Any exception also counts as "not the same strip".
        var hw = WpfBackend.HwOrProgram;
        try
        {
            if (hw == null || !WpfBackend.LightbarDedupEnabled) return false;
            if (hw.SupportsLogoLight || hw.LightbarMbLogoSupport == true) return false;
            // 两路状态指纹相同且不全是占位值 ⇒ 同一条物理灯条
            var hash = hw.LightbarStatusFingerprint("HidLightbar/Status");
            var logo = hw.LightbarStatusFingerprint("HidLightbar_Logo/Status");
            // The comparison is ordinal. Two identical real fingerprints for the lightbar status
            // and the logo status mean both topics report the same device.
            return hash != null && logo != null
                                && string.Equals(hash, logo, StringComparison.Ordinal)
                                && !string.Equals(hash,
                                    "type=-|powerStatus=-|power=-|light=-|brightNess=-",
                                    StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private async Task RestoreAllLightsAsync()
    {
        Logger.WriteError("[light] 恢复全部灯效（来源见上一条日志；HID 软件效果需重启帧流）");
        // The snapshot holds the five switch states in the order keyboard, strip, logo, hinge,
        // sync. It is written under _syncingLighting so the click handlers ignore these changes,
        // then cleared so it is restored only once. A snapshot of any other length is neither
        // applied nor cleared.
        if (_lightingIdleSwitchSnapshot is { Length: 5 } snap)
        {
            _syncingLighting = true;
            KeyboardLightSwitch.IsChecked = snap[0];
            LightStripSwitch.IsChecked = snap[1];
            LogoLightSwitch.IsChecked = snap[2];
            LightHingeSwitch.IsChecked = snap[3];
            LightSyncSwitch.IsChecked = snap[4];
            _syncingLighting = false;
            _lightingIdleSwitchSnapshot = null;
        }
        // The keyboard is applied first, then each HID channel with restoreEffect true.
        await ApplyKeyboardLightAsync(false, false);
        // 同一条物理灯条时不重复写 Logo 路（见 IsSamePhysicalLightbar）
        if (!IsSamePhysicalLightbar())
            await ApplyLogoLightAsync(true);
        await ApplyLightStripLightAsync(true);
        await ApplyHingeLightAsync(true);
        await ApplySyncLightAsync(true);
    }

    private async Task ReconcileLightingPowerAsync()
    {
        // _lightingPowerBusy stops overlapping runs. A call made while one is in progress returns
        // at once and is not queued.
        if (_lightingPowerBusy || _backendProbe == null)
            return;
        _lightingPowerBusy = true;
        try
        {
            // Any status other than Online, including Unknown, counts as battery.
            var onBattery = System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus
                            != System.Windows.Forms.PowerLineStatus.Online;
            var suspend = AppConfig.Is("lighting_off_on_battery") && onBattery;
            // Acts only when the suspend state flips. For example, with lighting_off_on_battery
            // set, unplugging turns all lights off, and plugging back in restores every channel
            // with restoreEffect false.
            if (suspend == _lightingPowerSuspended)
                return;
            // The new state is stored before the awaited work. If turning off or restoring throws,
            // the catch swallows it and the same transition is not retried.
            _lightingPowerSuspended = suspend;
            if (suspend)
            {
                await TurnOffAllLightsAsync();
                return;
            }
            // 不再需要关灯：按保存的设置恢复各路灯。
            await ApplyKeyboardLightAsync(false, false);
            if (IsHidKeyboard())
                await ResendHidKeyboardEffectAsync();
            await ApplyLogoLightAsync(false);
            await ApplyLightStripLightAsync(false);
            await ApplyHingeLightAsync(false);
            await ApplySyncLightAsync(false);
        }
        catch { }
        finally { _lightingPowerBusy = false; }
    }

    private async Task ResendHidKeyboardEffectAsync()
    {
        if (!IsHidKeyboard()) return;
        var rgb = WpfBackend.rgb;
        if (rgb == null) return;
        // The saved effect defaults to "Single". A numeric EffectCode is converted to a name by
        // the rgb controller, with the stored name as fallback.
        var ch = LoadLightChannelSettings("Keyboard/Ctrl");
        var saved = ch.Effect ?? "Single";
        if (long.TryParse(ch.EffectCode, out var code))
            saved = rgb.ConsumptionNameFromEffectCode(code, saved);
        await SetKeyboardEffectServiceAsync(saved);
        // A secondary colour and a wave colour are sent only when they were saved.
        if (ch.SecondaryHexColor != null)
            await SetKeyboardColor2ServiceAsync(ch.SecondaryHexColor);
        if (ch.WaveHex != null)
            await SetKeyboardWaveServiceAsync(ch.WaveHex);
    }
    private async Task MaybeAutoWelcomeAsync(bool wake)
    {
        if (_welcomeEffectBusy || _backendProbe == null) return;
        if (!AppConfig.Is("welcome_auto")) return;
        // Sends one welcome per boot and one per wake. The flag is set before the 3 s wait, so a
        // second call during the wait does not send a duplicate.
        if (wake ? _welcomeSentForWake : _welcomeSentForBoot) return;
        if (wake) _welcomeSentForWake = true;
        else _welcomeSentForBoot = true;
        // 设备刚枚举：多等一小段再发
        await Task.Delay(3000);
        // The probe and busy state are checked again after the delay, because either can change
        // while waiting.
        if (_backendProbe == null || _welcomeEffectBusy) return;
        await TriggerWelcomeEffectAsync(wake ? "睡眠唤醒" : "启动完成");
    }

    /// <summary>播放一次欢迎灯效，随后恢复保存的灯光设置。</summary>
    internal async Task TriggerWelcomeEffectAsync(string reason)
    {
        if (_welcomeEffectBusy || _backendProbe == null) return;
        _welcomeEffectBusy = true;
        try
        {
            // The three HID channels run one after another, each taking about five effects × 650
            // ms.
            await TriggerWelcomeChannelAsync("HidLightbar/Ctrl");
            await TriggerWelcomeChannelAsync("HidLightbar_Logo/Ctrl");
            await TriggerWelcomeChannelAsync("HidLightbar_Hinge/Ctrl");
            // The keyboard path depends on its type: an EC keyboard shows white or rainbow, a HID
            // keyboard gets the Rainbow effect, and otherwise the service plays its own welcome.
            if (EcKeyboardActive)
            {
                if (EcKeyboardWhite) ApplyEcWhiteKeyboard(2);
                else ApplyEcKeyboard("Rainbow", true, 4);
            }
            else if (IsHidKeyboard()) await SetKeyboardEffectServiceAsync("Rainbow");
            else if (_backendProbe.Service != null)
                await _backendProbe.Service.TriggerWelcomeAsync(reason);
            // After 3 s, the saved settings are reapplied with restoreEffect true. This also
            // restores the sync channel, which is not part of the welcome sequence.
            await Task.Delay(3000);
            await ApplyKeyboardLightAsync(false, false);
            await ApplyLogoLightAsync(true);
            await ApplyHingeLightAsync(true);
            await ApplySyncLightAsync(true);
            await ApplyLightStripLightAsync(true);
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[welcome] {reason} 失败：{ex.Message}");
        }
        finally { _welcomeEffectBusy = false; }
    }

    private async Task TriggerWelcomeChannelAsync(string topic)
    {
        // The channel is powered on first unless DoesChannelAgentOwn reports that an agent owns
        // it.
        if (!DoesChannelAgentOwn(topic))
            await SetLightPowerServiceAsync(topic, true);
        // Cycles through five effects 650 ms apart, about 3.25 s per channel, then powers the
        // channel on by name.
        foreach (var effect in (IReadOnlyList<string>)["Single", "Rainbow", "Breathing", "Meteor" /* 流星 */, "Rotating"])
        {
            await SetChannelEffectServiceAsync(topic, effect);
            await Task.Delay(650);
        }
        await SetChannelPowerByNameAsync(topic, true);
    }
    private async Task TurnOffAllLightsAsync()
    {
        if (_backendProbe == null)
            return;
        // For a HID keyboard, the software effect is stopped and the rgb controller records the
        // power as off. Other keyboards are switched off through the service.
        if (IsHidKeyboard() && WpfBackend.rgb != null)
        {
            WpfBackend.rgb.StopCurrentEffect();
            WpfBackend.rgb.KbPowerSyncFromHardware(false);
        }
        else
            await SetKeyboardPowerServiceAsync(false);
        await SetLightPowerServiceAsync("HidLightbar/Ctrl", false);
        await SetLightPowerServiceAsync("HidLightbar_Logo/Ctrl", false);
        await SetLightPowerServiceAsync("HidLightbar_Hinge/Ctrl", false);
        await SetLightPowerServiceAsync("HidLightbar_Sync/Ctrl", false);
    }
    /// <summary>
    /// Returns the switch state when the service reports the channel frozen, and skips the UI sync
    /// in that case. Returns false when there is no lighting service or no apply result. Otherwise
    /// it syncs the UI and returns the result.
    /// </summary>
    private async Task<bool> ApplyLightStripLightAsync(bool restoreEffect = false)
    {
        var on = LightStripSwitch.IsChecked == true;
        var intent = LightChannelIntentForSave(LightStripSwitch);
        var lighting = _services?.Lighting;
        if (lighting == null) return false;
        var (apply, frozen) = await lighting.ApplyLightChannelWithFreezeAsync(
            "HidLightbar/Ctrl", _backendProbe!, on, restoreEffect, intent);
        if (frozen) return on;
        if (apply is not { } r) return false;
        SyncLightChannelUi("HidLightbar/Ctrl", on);
        return r;
    }
    /// <summary>
    /// Uses the same apply-or-freeze flow as the lightbar, on the hinge topic.
    /// </summary>
    private async Task<bool> ApplyHingeLightAsync(bool restoreEffect = false)
    {
        var on = LightHingeSwitch.IsChecked == true;
        var intent = LightChannelIntentForSave(LightHingeSwitch);
        var lighting = _services?.Lighting;
        if (lighting == null) return false;
        var (apply, frozen) = await lighting.ApplyLightChannelWithFreezeAsync(
            "HidLightbar_Hinge/Ctrl", _backendProbe!, on, restoreEffect, intent);
        if (frozen) return on;
        if (apply is not { } r) return false;
        SyncLightChannelUi("HidLightbar_Hinge/Ctrl", on);
        return r;
    }
    /// <summary>
    /// Uses the same apply-or-freeze flow as the lightbar, on the sync topic.
    /// </summary>
    private async Task<bool> ApplySyncLightAsync(bool restoreEffect = false)
    {
        var on = LightSyncSwitch.IsChecked == true;
        var intent = LightChannelIntentForSave(LightSyncSwitch);
        var lighting = _services?.Lighting;
        if (lighting == null) return false;
        var (apply, frozen) = await lighting.ApplyLightChannelWithFreezeAsync(
            "HidLightbar_Sync/Ctrl", _backendProbe!, on, restoreEffect, intent);
        if (frozen) return on;
        if (apply is not { } r) return false;
        SyncLightChannelUi("HidLightbar_Sync/Ctrl", on);
        return r;
    }
    private async void LightStripSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (_syncingLighting || _backendProbe == null)
            return;
        var requested = LightStripSwitch.IsChecked == true;
        // Slot 0 of the pending arrays belongs to the lightbar; the hinge uses 2 and sync uses 3.
        // The request and its time are recorded before the apply starts.
        _pendingChannelPower[0] = requested;
        _pendingChannelTick[0] = Environment.TickCount64;
        // The switch stays disabled until the apply finishes, and the finally block re-enables it
        // even if the apply throws.
        LightStripSwitch.IsEnabled = false;
        bool ok;
        try
        {
            ok = await ApplyLightStripLightAsync();
        }
        finally
        {
            LightStripSwitch.IsEnabled = true;
        }
        if (!ok)
        {
            // Rolls the switch back under _syncingLighting so that this handler does not run again
            // for the programmatic change.
            _syncingLighting = true;
            LightStripSwitch.IsChecked = !requested;
            _syncingLighting = false;
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_68;
        }
        else
        {
            // The power intent is saved and the OSD shown only after the apply succeeds.
            SaveChannelPowerIntent("HidLightbar/Ctrl", requested, "用户点击「灯光」开关");
            OsdService.Show(LightChannelGlyph("HidLightbar/Ctrl"), LightChannelTitle("HidLightbar/Ctrl"),
                requested ? WpfStrings.StateOn : WpfStrings.StateOff);
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_69;
        }
    }
    private async void LightStripEffectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLighting)
            return;
        var selected = LightStripEffectCombo.SelectedItem as ComboBoxItem;
        if (selected == null)
            return;
        // An item without a string Tag falls back to "Single".
        var effect = selected.Tag as string ?? "Single";
        // 关灯时只记住选择，不下发
        if (_backendProbe == null || LightStripSwitch.IsChecked != true)
        {
            SaveChannelEffect("HidLightbar/Ctrl", effect);
            return;
        }
        // The effect is saved only if sending succeeds. On failure the combo keeps the new
        // selection while the saved effect stays unchanged.
        var ok = await SetLightbarEffectServiceAsync(effect);
        if (ok)
            SaveChannelEffect("HidLightbar/Ctrl", effect);
        StatusText.Text = ok ? WpfStrings.LightLightbarSentPrefix + effect : WpfStrings.LightLightbarFailed;
    }
    private void LightStripEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_backendProbe == null)
        {
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_70;
            return;
        }
        // Attaches the current probe's hardware and service to WpfBackend before the editor opens.
        WpfBackend.Attach(_backendProbe.Hw, _backendProbe.Service);
        OpenLightEditor("HidLightbar/Ctrl", WpfStrings.LightTitleLightbar, EffectsForCurrentBackend(CurrentLightbarEffectsForBackend()));
    }
    private async void LightHingeSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (_syncingLighting || _backendProbe == null)
            return;
        // Uses the same flow as the lightbar switch, with pending slot 2.
        var requested = LightHingeSwitch.IsChecked == true;
        _pendingChannelPower[2] = requested;
        _pendingChannelTick[2] = Environment.TickCount64;
        LightHingeSwitch.IsEnabled = false;
        bool ok;
        try
        {
            ok = await ApplyHingeLightAsync();
        }
        finally
        {
            LightHingeSwitch.IsEnabled = true;
        }
        if (!ok)
        {
            _syncingLighting = true;
            LightHingeSwitch.IsChecked = !requested;
            _syncingLighting = false;
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_72;
        }
        else
        {
            SaveChannelPowerIntent("HidLightbar_Hinge/Ctrl", requested, "用户点击「灯光」开关");
            OsdService.Show(LightChannelGlyph("HidLightbar_Hinge/Ctrl"), LightChannelTitle("HidLightbar_Hinge/Ctrl"),
                requested ? WpfStrings.StateOn : WpfStrings.StateOff);
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_73;
        }
    }
    private async void LightHingeEffectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLighting)
            return;
        var selected = LightHingeEffectCombo.SelectedItem as ComboBoxItem;
        if (selected == null)
            return;
        var effect = selected.Tag as string ?? "Single";
        // While the hinge is off or there is no probe, the choice is only remembered.
        if (_backendProbe == null || LightHingeSwitch.IsChecked != true)
        {
            SaveChannelEffect("HidLightbar_Hinge/Ctrl", effect);
            return;
        }
        var ok = await SetHingeEffectServiceAsync(effect);
        if (ok)
            SaveChannelEffect("HidLightbar_Hinge/Ctrl", effect);
        StatusText.Text = ok ? WpfStrings.LightHingeSent : WpfStrings.LightHingeFailed;
    }
    private void LightHingeEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_backendProbe == null)
        {
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_74;
            return;
        }
        WpfBackend.Attach(_backendProbe.Hw, _backendProbe.Service);
        OpenLightEditor("HidLightbar_Hinge/Ctrl", WpfStrings.LightTitleHinge, EffectsForCurrentBackend(LightingCatalog.HingeEffects));
    }
    private async void LightSyncSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (_syncingLighting || _backendProbe == null)
            return;
        // Uses the same flow as the lightbar switch, with pending slot 3.
        var requested = LightSyncSwitch.IsChecked == true;
        _pendingChannelPower[3] = requested;
        _pendingChannelTick[3] = Environment.TickCount64;
        LightSyncSwitch.IsEnabled = false;
        bool ok;
        try
        {
            ok = await ApplySyncLightAsync();
        }
        finally
        {
            LightSyncSwitch.IsEnabled = true;
        }
        if (!ok)
        {
            _syncingLighting = true;
            LightSyncSwitch.IsChecked = !requested;
            _syncingLighting = false;
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_75;
        }
        else
        {
            SaveChannelPowerIntent("HidLightbar_Sync/Ctrl", requested, "用户点击「灯光」开关");
            OsdService.Show(LightChannelGlyph("HidLightbar_Sync/Ctrl"), LightChannelTitle("HidLightbar_Sync/Ctrl"),
                requested ? WpfStrings.StateOn : WpfStrings.StateOff);
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_76;
        }
    }
    private async void LightSyncEffectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLighting)
            return;
        var selected = LightSyncEffectCombo.SelectedItem as ComboBoxItem;
        if (selected == null)
            return;
        var effect = selected.Tag as string ?? "Single";
        // While the sync channel is off or there is no probe, the choice is only remembered.
        if (_backendProbe == null || LightSyncSwitch.IsChecked != true)
        {
            SaveChannelEffect("HidLightbar_Sync/Ctrl", effect);
            return;
        }
        var ok = await SetSyncEffectServiceAsync(effect);
        if (ok)
            SaveChannelEffect("HidLightbar_Sync/Ctrl", effect);
        StatusText.Text = ok ? WpfStrings.LightSyncSent : WpfStrings.LightSyncFailed;
    }
    private void LightSyncEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_backendProbe == null)
        {
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_77;
            return;
        }
        WpfBackend.Attach(_backendProbe.Hw, _backendProbe.Service);
        OpenLightEditor("HidLightbar_Sync/Ctrl", WpfStrings.LightTitleSync, EffectsForCurrentBackend(LightingCatalog.SyncEffects));
    }
    private async void KeyboardLightSwitch_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the other switches, this handler does not require _backendProbe to be set.
        if (_syncingLighting)
            return;
        var requested = KeyboardLightSwitch.IsChecked == true;

        // Resets the last-shown brightness and power values, so the next readings are compared as
        // new.
        _lastKeyboardBrightnessOsd = -2;
        _lastKeyboardPowerForOsd = null;
        // 开关后短时间内静默键盘亮度 OSD
        _keyboardOsdSilentUntil = Environment.TickCount64 + 2000;
        _pendingKeyboardPower = requested;
        _pendingKeyboardPowerTick = Environment.TickCount64;
        // The rgb controller's power flag is set before the apply, and set back to the opposite
        // value if the apply fails. Exceptions from the setter are ignored.
        if (WpfBackend.rgb is { } rgb)
        {
            try { rgb.KbPowerOn = requested; }
            catch { }
        }
        // Locks the keyboard UI for BatteryModeLockMs, and renews the lock after a successful
        // apply.
        _keyboardLightUiLockUntil = Environment.TickCount64 + BatteryModeLockMs;
        KeyboardLightSwitch.IsEnabled = false;
        bool ok;
        try
        {
            ok = await ApplyKeyboardLightAsync(true, true);
        }
        finally
        {
            KeyboardLightSwitch.IsEnabled = true;
        }
        if (!ok)
        {
            _pendingKeyboardPower = null;
            if (WpfBackend.rgb is { } rollbackRgb)
            {
                try { rollbackRgb.KbPowerOn = !requested; }  // 回滚快照
                catch { }
            }
            _syncingLighting = true;
            KeyboardLightSwitch.IsChecked = !requested;
            _syncingLighting = false;
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_78;
        }
        else
        {
            _keyboardLightUiLockUntil = Environment.TickCount64 + BatteryModeLockMs;
            SaveChannelPowerIntent("Keyboard/Ctrl", requested, "用户点击键盘灯光开关");
            OsdService.Show(LightChannelGlyph("Keyboard/Ctrl"), LightChannelTitle("Keyboard/Ctrl"),
                requested ? WpfStrings.StateOn : WpfStrings.StateOff);
        }
    }
    private void SaveChannelEffect(string topic, string? effect)
    {
        try
        {
            // Prefers the lighting service. Without it, the settings are loaded, the effect is set
            // and the settings are saved directly. A failure is only logged, by exception type
            // name, and is not rethrown.
            if (_services?.Lighting is { } port)
                port.SaveChannelEffect(topic, effect);
            else
            {
                var s = WpfBackend.LoadLightChannelSettings(topic, effect);
                s.Effect = effect;
                WpfBackend.SaveLightChannelSettings(topic, s);
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[light-cfg] 记忆灯效失败（{topic}）：{ex.GetType().Name}");
        }
    }
}
