/*
 * Turns integer hotkey codes into keyboard-backlight, mic-mute, airplane and NumLock actions,
 * polls touchpad, Fn lock, mic and backlight state to pop an OSD bubble only when a value changes,
 * and keeps the active performance mode in step with mode changes the firmware makes itself.
 * OnAcpiBrightnessCode is the entry point: it debounces each key family with its own tick field,
 * then calls an apply helper that also shows the OSD. Each Poll method compares a fresh reading
 * with a cached last value, where -2 means not yet primed, so the first reading only records a
 * baseline. The resolve methods pick the mode index that ModeOsdName turns into a label: 0
 * balanced, 1 turbo, 2 silent, 3 or 4 custom, 5 extreme.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CalleVel;
using CalleVel.Fan;
using CalleVel.Mode;
using CalleVel.Hardware;
using CalleVel.Modules;
using CalleVel.Utils;
using CalleVel.Helpers;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP1;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0
{
    public partial class OriginalStyleWindow : Window
    {
    /// <summary>
    /// The NUC/UMI check runs first, so on those machines codes 177, 178, 185, 193 and 59–63 all
    /// just step the HID backlight one level and never reach the branches below. Every exception is
    /// caught and logged, so a failing key never propagates to the caller.
    /// </summary>
    private void OnAcpiBrightnessCode(int code)
    {
        try
        {
            // TickCount64 is a 64-bit millisecond counter, so the debounce subtractions below
            // cannot wrap.
            var now = Environment.TickCount64;
            if (_backendProbe?.Hw?.IsNucUmiFamily == true &&
                (code == 177 ||
                 code == 178 ||
                 code == 185 ||
                 code == 193 ||
                 (code >= 59 && code <= 63)))
            {
                // A 250 ms window on this path. Presses at 1000 and 1200 ms keep only the first; a
                // press at 1300 ms is accepted.
                if (now - _lastBrightnessHotkeyTick < 250) return;
                _lastBrightnessHotkeyTick = now;
                var cur = NucHidKeyboardBrightnessLevel();
                // Cycles 0→1→2→3→4→0, so pressing at level 4 turns the backlight off.
                var next = (cur + 1) % 5;
                // Remembered so NucHidKeyboardBrightnessLevel still has a starting point when the
                // device is disconnected.
                _lastKbdHotkeyLevel = next;
                ApplyNucHidKeyboardBrightness(next);
                ShowNucKeyboardOsd(next);
                return;
            }
            if (code >= 59 && code <= 63)
            {
                if (now - _lastBrightnessHotkeyTick < 120) return;
                _lastBrightnessHotkeyTick = now;
                // Codes 59–63 carry the level directly, e.g. 61 → level 2.
                int level = code - 59;
                ApplyKeyboardBrightnessHotkey(level);
            }
            else if (code == 183)
            {
                // Mic and airplane keep their own tick fields, so a recent brightness press does
                // not swallow them.
                if (now - _lastMicHotkeyTick < 600) return;
                _lastMicHotkeyTick = now;
                ToggleMicHotkey();
            }
            else if (code == 164)
            {
                if (now - _lastAirplaneHotkeyTick < 800) return;
                _lastAirplaneHotkeyTick = now;
                ToggleAirplaneHotkey();
            }
            else if (code == PerformanceKeyService.PerformanceKeyCode || code == 192 || code == 201)
            {
                // These codes are consumed here without any action, so they are not logged as
                // unhandled.
                return;
            }
            else if (code == 177 || code == 178 || code == 185)
            {
                if (now - _lastBrightnessHotkeyTick < 120) return;
                _lastBrightnessHotkeyTick = now;
                var hw = _backendProbe?.Hw;
                var nucBrightnessMode = _services?.Gpu.SupportsNucGpuMode ?? false;
                var pct = hw?.KeyboardBrightness ?? -1;
                // A negative reading counts as level 1, 0–4 is taken as a level, and larger values
                // are read as percent and rounded to quarters: 60 → round(2.4) = 2, 100 → 4.
                var curLevel = pct < 0 ? 1 : pct <= 4 ? pct : Math.Clamp((int)Math.Round(pct / 25.0), 0, 4);
                // The last level set by a hotkey wins over the hardware readback, so fast repeated
                // presses step from the intended level.
                int next = _lastKbdHotkeyLevel >= 0 ? _lastKbdHotkeyLevel : curLevel;
                if (nucBrightnessMode)
                {
                    int max = IsWhiteBacklightForOsd() ? 2 : 4;
                    // Wraps over max+1 states: white backlight cycles 0,1,2,0 and RGB cycles 0–4.
                    // With white and next = 2, (2+1) % 3 = 0.
                    next = (next + 1) % (max + 1);
                    Logger.WriteError("[kbd-osd] ACPI code=" + code + " NUC 循环 " + next + "/" + max);
                }
                else if (code == 177)
                {
                    // 177 steps down and stops at 0, 178 steps up and stops at 4, and 185 wraps
                    // from 4 back to 0.
                    next = Math.Max(0, next - 1);
                }
                else if (code == 178)
                {
                    next = Math.Min(4, next + 1);
                }
                else
                {
                    next = (next + 1) % 5;
                }
                ApplyKeyboardBrightnessHotkey(next);
            }
            else
            {
                Logger.WriteError("[acpikey] 未处理 ACPI ULong=" + code);
            }
        }
        catch (Exception ex)
        {
            Logger.WriteError("[acpikey] 处理失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Three cases, tried in order. On a firmware-managed white EC keyboard it only shows the OSD.
    /// On a white EC keyboard whose state can be read, it derives the next step from that state and
    /// ignores the level argument. Otherwise it clamps the level, shows it, and writes it to the
    /// EC, the per-key HID device or the probe service.
    /// </summary>
    private void ApplyKeyboardBrightnessHotkey(int level)
    {
        bool white = IsWhiteBacklightForOsd();
        // EC 白键盘亮度键由固件自己改灯，这里只补显示，不调 EC 亮度命令。
        if (white && EcKeyboardActive && WpfBackend.EcKbdHotkeyByFirmware)
        {
            Logger.WriteError("[kbd-osd] 白光亮度键（固件自管）按键上报=" + level);
            // 固件改完一拍再读，气泡显示真实亮度，不发自家命令。
            _ = ShowFirmwareBrightnessOsdAsync();
            return;
        }
        // EC 白键盘：按 0x78C 读到的实际状态循环：关 → 1 → 2 → 关。
        if (white && EcKeyboardActive &&
            EcKeyboardLight.TryGet(out var curOn, out var curLs))
        {
            // Off → 1, on at step 0 or 1 → 2, on at step 2 or higher → 0 (off).
            int next = !curOn ? 1 : (curLs <= 1 ? 2 : 0);
            bool ok = ApplyEcWhiteKeyboard(next);
            _lastKbdHotkeyLevel = next;
            // Maps EC steps 0/1/2 to OSD levels 0/2/4, which ShowKeyboardBrightnessOsd folds back
            // into 0/2, 1/2 and 2/2 for white backlights.
            int osd1 = next == 1 ? 2 : next == 0 ? 0 : 4;
            ShowKeyboardBrightnessOsd(osd1);
            Logger.WriteError("[kbd-osd] 白光亮度键：0x78C 实际=" + (curOn ? "亮/档" + curLs : "关") +
                              " → 下一档=" + next + " ⇒ " + ok);
            return;
        }

        int level2 = Math.Clamp(level, 0, white ? 4 : 4);
        _lastKbdHotkeyLevel = level2;
        // The OSD and the remembered level are set before the device write, so a write that fails
        // still shows the requested level.
        ShowKeyboardBrightnessOsd(level2);
        try
        {
            // A non-HID EC keyboard takes precedence over the per-key HID device.
            if (EcKeyboardActive && !EcKeyboardHid)
            {
                bool ok = ApplyEcHotkeyBrightness(level2);
                Logger.WriteError("[kbd-osd] ACPI 亮度走 EC " + level2 + (white ? "/2" : "/4") +
                                  " ⇒ " + ok);
                return;
            }
            var hid = WpfBackend.EnsurePerKeyRgb();
            if (hid != null)
            {
                // The level becomes a percentage in quarters: level 3 → 75. The active lighting
                // effect, if any, is restarted after the write and the config is saved last.
                hid.Brightness = level2 * 25;
                hid.ApplyBrightnessToDevice();
                if (hid.ActiveMode >= 0) hid.StartModeForced(hid.ActiveMode);
                hid.SaveConfig();
                Logger.WriteError("[kbd-osd] ACPI 亮度实际下发 " + level2 + "/4");
            }
            else
            {
                // With neither EC nor HID, the probe service is used. If that is also null, the
                // level is only shown and remembered.
                var svc = _backendProbe?.Service;
                if (svc != null)
                {
                    svc.SetKeyboardBrightnessPreservingEffect(level2);
                    Logger.WriteError("[kbd-osd] ACPI 亮度走 GCU " + level2 + "/4");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.WriteError("[kbd-osd] 亮度下发失败：" + ex.Message);
        }
    }

    /// <summary>
    /// It inverts the current mute state. Only after a successful set does it update the quick
    /// switch and _lastMicOsd, which makes PollMicOsd see no change and skip a second bubble.
    /// </summary>
    private void ToggleMicHotkey()
    {
        try
        {
            if (!AudioEndpointMic.Available)
            {
                Logger.WriteError("[acpikey] 麦克风端点不可用，忽略 183");
                return;
            }
            bool next = !AudioEndpointMic.IsMuted;
            if (AudioEndpointMic.TrySetMute(next, out var detail))
            {
                WpfBackend.TrySetQuickSwitch("micmute", next);
                _lastMicOsd = next ? 1 : 0;
                // The OSD describes the mic, so muted shows Off and unmuted shows On.
                OsdService.Show(QuickGlyph("micmute"), QuickSwitchService.DisplayLabel("micmute"), next ? WpfStrings.StateOff : WpfStrings.StateOn);
                UpdateQuickTileStates();
                _wideWindow?.RefreshFromOwner();
                Logger.WriteError("[acpikey] 183 麦克风静音=" + next + " " + detail);
            }
        }
        catch (Exception ex)
        {
            Logger.WriteError("[acpikey] 麦克风切换失败：" + ex.Message);
        }
    }

    private void ToggleAirplaneHotkey()
    {
        try
        {
            // A radio counts as on only when TryGet's result and its availability flag are both
            // true.
            var wifi = RadioSwitch.TryGet(RadioSwitchKind.Wifi, out bool wifiAvail, out var err) & wifiAvail;
            var bt = RadioSwitch.TryGet(RadioSwitchKind.Bluetooth, out bool btAvail, out _) & btAvail;
            // If either radio is on, both are turned off. If neither is, both are turned on.
            bool turnOff = wifi || bt;
            // The radio writes run on the thread pool without being awaited, so the OSD shows the
            // intended state, not the outcome of the writes. Wi-Fi is set before Bluetooth.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await RadioSwitch.SetAsync(RadioSwitchKind.Wifi, !turnOff);
                await RadioSwitch.SetAsync(RadioSwitchKind.Bluetooth, !turnOff);
            });
            OsdService.Show(QuickGlyph("wifi"), "飞行模式", turnOff ? WpfStrings.StateOn : WpfStrings.StateOff);
            Logger.WriteError("[acpikey] 164 飞行模式=" + turnOff);
        }
        catch (Exception ex)
        {
            Logger.WriteError("[acpikey] 飞行模式切换失败：" + ex.Message);
        }
    }

    private void ToggleNumLockHotkey(int code)
    {
        try
        {
            bool next = !NativeLockKey.IsNumLockOn();
            if (NativeLockKey.TrySetNumLock(next, out var detail))
            {
                // The tick is stamped only when the NumLock write succeeds.
                _lastNumpadHotkeyTick = Environment.TickCount64;
                OsdService.Show(QuickGlyph("numpad"), QuickSwitchService.DisplayLabel("numpad"), next ? WpfStrings.StateOn : WpfStrings.StateOff);
                Logger.WriteError("[acpikey] " + code + " NumLock=" + next + " " + detail);
            }
        }
        catch (Exception ex)
        {
            Logger.WriteError("[acpikey] NumLock 切换失败：" + ex.Message);
        }
    }

    /// <summary>
    /// The value is cached in _lastKeyboardBrightnessOsd, the same field the backlight poll
    /// compares against. White backlights show a 0–2 scale (0 → 0, 1–2 → 1, 3–4 → 2); others show
    /// n/4.
    /// </summary>
    private void ShowKeyboardBrightnessOsd(int level)
    {
        int n = Math.Clamp(level, 0, 4);
        _lastKeyboardBrightnessOsd = n;
        var white = IsWhiteBacklightForOsd();
        int pct = n <= 0 ? 0 : n >= 3 ? 2 : 1;
        OsdService.Show(LightChannelGlyph("Keyboard/Ctrl"), WpfStrings.OsdLighting,
            white ? (pct + "/2") : (n + "/4"));
        Logger.WriteError("[kbd-osd] ACPI 亮度 → " + n + "/4");
    }

    private async System.Threading.Tasks.Task ShowFirmwareBrightnessOsdAsync()
    {
        // 固件键处理是异步的，OSD 必须等它改完灯再回读档位，
        // 否则气泡显示的是按键前的陈旧档。
        try
        {
            await System.Threading.Tasks.Task.Delay(120);
            if (!EcKeyboardLight.TryGet(out bool nowOn, out int nowLs)) return;     // 读不到就静默，绝不瞎猜
            // Same 0/2/4 scale as the white EC branch above: off → 0, step 2 or higher → 4,
            // otherwise 2.
            int n = !nowOn ? 0 : (nowLs >= 2 ? 4 : 2);
            _lastKbdHotkeyLevel = n;
            ShowKeyboardBrightnessOsd(n);
            Logger.WriteError("[kbd-osd] 白光亮度键由固件自管 ⇒ 0x78C 实际=" + (nowOn ? "亮/档" + nowLs : "关") + " · 显示 " + n);
        }
        catch (Exception e)
        {
            Logger.WriteError("[kbd-osd] 固件自管亮度显示失败：" + e.Message);
        }
    }

    // NUC HID 键盘灯用 0–100%（25/50/75/100），气泡显示百分比，
    // 不复用 ShowKeyboardBrightnessOsd（那是 0–4 EC 逻辑）。
    private void ShowNucKeyboardOsd(int level)
    {
        int n = Math.Clamp(level, 0, 4);
        _lastKeyboardBrightnessOsd = n;
        // Level 3 shows "75%"; level 0 shows the localized off text.
        string pct = n <= 0 ? WpfStrings.L("关", "Off") : (n * 25) + "%";
        OsdService.Show(LightChannelGlyph("Keyboard/Ctrl"), WpfStrings.OsdLighting, pct);
        Logger.WriteError("[kbd-osd] NUC HID 键盘亮度 → " + n + "/4 (" + (n * 25) + "%)");
    }

    /// <summary>
    /// Rounds the device percent to the nearest quarter by adding 12 first: 60 → 72/25 = 2, 63 →
    /// 75/25 = 3, 100 → 4. When disconnected, it uses the remembered hotkey level, and a negative
    /// one clamps to 0.
    /// </summary>
    private int NucHidKeyboardBrightnessLevel()
    {
        var k = WpfBackend.rgb;
        if (k == null || !k.IsConnected) return Math.Clamp(_lastKbdHotkeyLevel, 0, 4);
        return Math.Clamp((Math.Clamp(k.Brightness, 0, 100) + 12) / 25, 0, 4);
    }

    private void ApplyNucHidKeyboardBrightness(int level)
    {
        var k = WpfBackend.rgb;
        // Returns without writing when disconnected; the caller still stores and shows the new
        // level.
        if (k == null || !k.IsConnected) return;
        var n = Math.Clamp(level, 0, 4);
        k.Brightness = n * 25;
        k.ApplyBrightnessToDevice();
        if (k.ActiveMode >= 0) k.StartModeForced(k.ActiveMode);
        k.SaveConfig();
        Logger.WriteError("[kbd-osd] NUC HID 亮度下发 " + n + "/4 (" + k.Brightness + "%)");
    }

    // PTP Enabled = 真实触控板开关。Fn 触控板键翻转它后，这里补一次 OSD，
    // 并同步快捷开关状态与界面。
    private void PollTouchpadOsd()
    {
        // The property is read only for its getter's effect; the value is discarded.
        _ = WpfBackend.HwOrProgram;
        try
        {
            var v = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad\Status",
                "Enabled", null);
            // A missing key or value leaves the cache untouched and shows nothing.
            if (v == null) return;
            bool on = Convert.ToInt32(v) != 0;
            // The first successful read only primes the cache, so no bubble appears for the state
            // the touchpad already had.
            if (_lastTouchpadOsd == -2) { _lastTouchpadOsd = on ? 1 : 0; return; }
            if (_lastTouchpadOsd == (on ? 1 : 0)) return;
            _lastTouchpadOsd = on ? 1 : 0;
            WpfBackend.TrySetQuickSwitch("touchpad", on);
            OsdService.ShowTouchpad(QuickSwitchService.DisplayLabel("touchpad"), on ? WpfStrings.StateOn : WpfStrings.StateOff);
            UpdateQuickTileStates();
            _wideWindow?.RefreshFromOwner();
            Logger.WriteError("[touchpad-osd] PTP Enabled=" + on + " ⇒ OSD");
        }
        catch { }
    }

    private void PollFnLockOsd()
    {
        _ = WpfBackend.HwOrProgram;
        try
        {
            bool valid, on = false;
            // NUC/UMI machines read Fn lock directly; others use the quick-switch state. A failed
            // read changes nothing.
            if (WpfBackend.MachineIsNucUmiFamily)
                valid = WpfBackend.NucReadFnLock(out on);
            else
                valid = WpfBackend.TryGetQuickSwitch("fnkey", out on);

            if (valid)
            {
                if (_lastFnLockOsd == -2) { _lastFnLockOsd = on ? 1 : 0; return; }
                if (_lastFnLockOsd == (on ? 1 : 0)) return;
                _lastFnLockOsd = on ? 1 : 0;
                OsdService.Show(QuickGlyph("fnkey"), QuickSwitchService.DisplayLabel("fnkey"), on ? WpfStrings.StateOn : WpfStrings.StateOff);
                UpdateQuickTileStates();
                _wideWindow?.RefreshFromOwner();
                Logger.WriteError("[fnkey-osd] FnLock=" + on + " => OSD");
            }
        }
        catch { }
    }

    private void PollMicOsd()
    {
        _ = WpfBackend.HwOrProgram;
        try
        {
            if (!AudioEndpointMic.Available) return;
            // The cached value is the mute state, so 1 means muted, matching what ToggleMicHotkey
            // stores.
            bool on = AudioEndpointMic.IsMuted;
            if (_lastMicOsd == -2) { _lastMicOsd = on ? 1 : 0; return; }
            if (_lastMicOsd == (on ? 1 : 0)) return;
            _lastMicOsd = on ? 1 : 0;
            WpfBackend.TrySetQuickSwitch("micmute", on);
            OsdService.Show(QuickGlyph("micmute"), QuickSwitchService.DisplayLabel("micmute"), on ? WpfStrings.StateOff : WpfStrings.StateOn);
            UpdateQuickTileStates();
            _wideWindow?.RefreshFromOwner();
            Logger.WriteError("[mic-osd] mic mute=" + on + " => OSD");
        }
        catch { }
    }

    /// <summary>
    /// Guards run in order and each one refreshes the baseline before returning. A change in power
    /// state resets the baseline without a bubble, so switching the light on or off does not pop a
    /// brightness OSD. While the silent or suppress deadlines (TickCount64 ms) are in the future,
    /// changes are absorbed. A bubble appears only for a non-negative value that differs from the
    /// last one.
    /// </summary>
    private void PollKeyboardBrightnessOsd()
    {
        var hw = WpfBackend.HwOrProgram;
        int cur = hw.KeyboardBrightness;
        bool curPower = hw.KeyboardPower;
        if (!_lastKeyboardPowerForOsd.HasValue)
        {
            _lastKeyboardPowerForOsd = curPower;
            _lastKeyboardBrightnessOsd = cur;
            return;
        }
        if (_lastKeyboardPowerForOsd.Value != curPower)
        {
            _lastKeyboardPowerForOsd = curPower;
            _lastKeyboardBrightnessOsd = cur;
            return;
        }
        if (Environment.TickCount64 < _keyboardOsdSilentUntil)
        {
            _lastKeyboardBrightnessOsd = cur;
            return;
        }
        if (Environment.TickCount64 < _keyboardBrightnessOsdSuppressUntil)
        {
            _lastKeyboardBrightnessOsd = cur;
            return;
        }
        if (_lastKeyboardBrightnessOsd == -2)
        {
            _lastKeyboardBrightnessOsd = cur;
            return;
        }
        if (cur < 0 || cur == _lastKeyboardBrightnessOsd)
        {
            _lastKeyboardBrightnessOsd = cur;
            return;
        }
        int prev = _lastKeyboardBrightnessOsd;
        _lastKeyboardBrightnessOsd = cur;
        // Same conversion as the hotkey path: 0–4 is a level, larger values are percent, e.g. 50 →
        // 2.
        int idx = cur <= 4 ? cur : Math.Clamp((int)Math.Round(cur / 25.0), 0, 4);
        bool white = IsWhiteBacklightForOsd();
        OsdService.Show(LightChannelGlyph("Keyboard/Ctrl"), WpfStrings.OsdLighting,
            LightLevelText("Keyboard/Ctrl", idx, white));
        Logger.WriteError("[kbd-osd] Fn 亮度变化 " + prev + " -> " + cur + " ⇒ OSD");
    }

    /// <summary>
    /// Both 3 and 4 are custom. It looks up the custom definition whose Id matches the displayed
    /// mode id to get its own name, and uses the generic custom label if none matches or the lookup
    /// throws. Unknown indices show a dash.
    /// </summary>
    private static string ModeOsdName(int mode)
    {
        if (mode == 3 || mode == 4)
        {
            try
            {
                var svc = PerfModeService.Instance;
                var id = svc?.DisplayedModeId;
                var def = svc?.Modes.FirstOrDefault(m => m.IsCustom &&
                    string.Equals(m.Id, id, StringComparison.Ordinal));
                if (def != null) return PerfModeText.Name(def);
            }
            catch { }
            return WpfStrings.ModeCustom;
        }
        return mode switch
        {
            0 => WpfStrings.ModeBalanced,
            1 => WpfStrings.ModeTurbo,
            2 => WpfStrings.ModeSilent,
            5 => WpfStrings.NucExtremeTurbo,
            _ => "—"
        };
    }

    private void SyncNucExternalMode(BackendProbe probe)
    {
        try
        {
            _ = probe.Hw;
            // Skipped while a mode switch is in flight or pending, so a readback taken mid-switch
            // is not acted on.
            if (!IsNucLike() || _modeSwitchInFlight || _pendingMode >= 0) return;
            if (!WpfBackend.NucReadMode(out int ecMode)) return;
            bool primed = _lastNucEcMode == -2;
            bool changed = _lastNucEcMode != ecMode;
            // The cache is updated before the checks below, so an unmapped EC value still counts
            // as the last one seen. A later return to 0–2 is then treated as a change.
            _lastNucEcMode = ecMode;

            if (primed)
            {
                // 首次拿到 EC 模式：不改活动档，只按 EC 模式挂上对应的电源 overlay。
                int overlayMode = ecMode switch { 2 => 2, 1 => 1, _ => 0 };
                PerfModeService.Instance?.ApplyWindowsPowerOverlayForUiMode(overlayMode, normalizeSelector: false);
                return;
            }
            if (!changed) return;

            string id = ecMode switch
            {
                1 => PerfModeDefinition.BuiltInId(PerfModeKind.Turbo),
                2 => PerfModeDefinition.BuiltInId(PerfModeKind.Silent),
                0 => PerfModeDefinition.BuiltInId(PerfModeKind.Balanced),
                _ => ""
            };
            if (id.Length == 0) return;
            // smu-shared 机器不按 EC 模式同步活动档。
            if (WpfBackend.MachineIsSmuCustomApu)
            {
                return;
            }
            string cur = ModeSettings.ActiveModeId;
            // A null active id is neither custom nor equal to id, so it also triggers a sync. A
            // built-in id that already matches does nothing.
            bool curCustomLike = cur?.StartsWith("custom", StringComparison.OrdinalIgnoreCase) == true;
            bool differs = !curCustomLike && !string.Equals(cur, id, StringComparison.Ordinal);
            // 外部切档同步也覆盖自定义模式：读到的 EC 模式说明固件已经换档，
            // 当场落回对应内置档。
            if (curCustomLike || differs)
            {
                Logger.WriteLine("[nuc-mode] 外部按键/EC 模式=" + ecMode +
                                 " ⇒ 同步活动档 " + cur + " -> " + id);
                PerfModeService.Instance?.NotifyExternalSwitch(id);
                // 按当前电源重挂活动档的 overlay，再按 EC 报的实机模式对齐视觉层。
                PerfModeService.Instance?.ApplyWindowsPowerOverlayForActiveMode();
                // EC 2 → 2, 1 → 1, anything else → 0, the same mapping used at priming.
                int mode = ecMode switch { 2 => 2, 1 => 1, _ => 0 };
                PerfModeService.Instance?.ApplyWindowsPowerOverlayForUiMode(mode, normalizeSelector: false);
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[nuc-mode] 外部模式同步失败：" + ex.Message);
        }
    }

    private void SyncEcOnlyExternalMode(BackendProbe probe)
    {
        // EC-only 机型：固件自己切模式、不回调上位机。每轮只读 EC 视觉档，
        // 连续两次读到同一新值才把活动档登记回来并重挂 overlay；不写模式寄存器。
        try
        {
            // Resetting the baseline to -1 makes the next enabled pass take a fresh baseline
            // instead of comparing with a stale value.
            if (!IsEcModeActive) { _lastEcOnlyVisual = -1; return; }
            // GCU 在线时不由这里同步。
            if (WpfBackend.MachineGcuConnected) { _lastEcOnlyVisual = -1; return; }
            // This return keeps both the baseline and the pending value.
            if (WpfBackend.GcuSelfWroteRecently(3000))
                return;
            if (_modeSwitchInFlight || _pendingMode >= 0) return;
            // 诊断开关（modeSpy.noVisualSync）：为 true 时停止档位对齐。
            if (DeclarationRuntime.Flag("modeSpy", "noVisualSync"))
            {
                _lastEcOnlyVisual = -1;
                return;
            }
            if (!WpfBackend.GcuTryReadVisualMode(out int vis)) return;  // 读不到就静默，绝不瞎猜
            if (_lastEcOnlyVisual < 0)
            {
                _lastEcOnlyVisual = vis;            // 基线
                _pendingEcOnlyVisual = -1;          // 清观察位，避免下面把首基线当“新视觉”再确认一次
                return;
            }
            if (_lastEcOnlyVisual == vis) { _pendingEcOnlyVisual = -1; return; }
            // 二次确认：新视觉档须连续两轮读到才生效。
            if (_pendingEcOnlyVisual != vis) { _pendingEcOnlyVisual = vis; return; }
            _pendingEcOnlyVisual = -1;
            _lastEcOnlyVisual = vis;
            string newId = vis switch
            {
                1 => PerfModeDefinition.BuiltInId(PerfModeKind.Turbo),
                2 => PerfModeDefinition.BuiltInId(PerfModeKind.Silent),
                0 => PerfModeDefinition.BuiltInId(PerfModeKind.Balanced),
                _ => null
            };
            if (string.IsNullOrEmpty(newId)) return;
            string cur = ModeSettings.ActiveModeId;
            // The baseline is already updated, so this value will not be confirmed again.
            if (string.Equals(cur, newId, StringComparison.Ordinal)) return;   // 仅视觉噪声，活动档本就相同
            if (WpfBackend.MachineIsSmuCustomApu) return;                // smu-shared：EC 视觉档不是活动档的真相源
            Logger.WriteError("[ec-only] 固件档位变化 ⇒ 同步活动档 " + cur + " -> " + newId + "（EC 视觉档=" + vis + "）");
            PerfModeService.Instance?.NotifyExternalSwitch(newId);
            PerfModeService.Instance?.ApplyWindowsPowerOverlayForActiveMode();
            // The OSD label comes from the visual index, not from newId.
            OsdService.Show(String.Empty, WpfStrings.OsdPerformance, ModeOsdName(vis));
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[ec-only] 外部档位同步失败：" + ex.Message);
        }
    }

    /// <summary>
    /// The raw resolution runs first; its result then passes through the stale-custom mask.
    /// </summary>
    private static int ResolveDisplayMode(BackendProbe probe)
    {
        return MaskStaleCustomLatch(ResolveDisplayModeRaw(probe));
    }

    // EC 模式下回读为自定义、而活动档记忆是内置档时，视为残留锁存，按记忆显示。
    private static int MaskStaleCustomLatch(int visualMode)
    {
        // Replaces a readback of 3 only in EC mode with GCU offline, and only when the recorded id
        // is a built-in mode that maps to a non-negative index. The log line is keyed per recorded
        // id.
        if (visualMode != 3) return visualMode;
        if (!GcuEcMode.IsEcMode) return visualMode;
        // GCU 在线时回读是权威，visualMode==3 即真自定义。
        if (WpfBackend.MachineGcuConnected) return visualMode;
        string recorded = PerfModeService.Instance?.DisplayedModeId ?? ModeSettings.ActiveModeId;
        if (recorded == null || recorded.StartsWith("custom", StringComparison.OrdinalIgnoreCase))
            return visualMode;
        int expect = VisualModeForId(recorded);
        if (expect < 0) return visualMode;
        Logger.WriteErrorIfChanged(
            "ec-mode-latch-masked-" + recorded,
            "[ec-only] 回读=自定义但记忆=" + recorded +
            " ⇒ 按记忆显示" + expect + "（自定义门控残留锁存，不改固件）");
        return expect;
    }

    /// <summary>
    /// Sources in priority order: GCU visual readback (GCU active but offline, not smu-shared);
    /// local-only custom; NUC extreme (5); custom runtime; Xingyao readback; the NUC EC mode; the
    /// NUC recorded-id mapping; probe.CurrentMode; and finally the recorded-id mapping.
    /// </summary>
    private static int ResolveDisplayModeRaw(BackendProbe probe)
    {
        // GCU 可用但未在线时，视觉档回读优先。
        if (WpfBackend.GcuActive && !WpfBackend.MachineGcuConnected
            && !WpfBackend.MachineIsSmuCustomApu
            && WpfBackend.GcuTryReadVisualMode(out int gcuEcVisual))
        {
            // 回读为自定义而活动档记忆是内置档时，按记忆显示；记忆无映射才退回回读值。
            if (gcuEcVisual == 3)
            {
                string ecRecorded = PerfModeService.Instance?.DisplayedModeId ?? ModeSettings.ActiveModeId;
                if (ecRecorded != null
                    && !ecRecorded.StartsWith("custom", StringComparison.OrdinalIgnoreCase))
                {
                    int expect = VisualModeForId(ecRecorded);
                    if (expect >= 0) return expect;
                }
            }
            return gcuEcVisual;
        }
        string displayedId = PerfModeService.Instance?.DisplayedModeId ?? ModeSettings.ActiveModeId;
        bool customRuntime = displayedId != null && displayedId.StartsWith("custom", StringComparison.OrdinalIgnoreCase);
        _ = probe.Hw;

        // This check uses ModeSettings.ActiveModeId only, not the displayed id.
        if (LocalOnlyCustomMachine && ModeSettings.ActiveModeId?.StartsWith("custom", StringComparison.OrdinalIgnoreCase) == true)
        {
            return 3;
        }

        // Reports 5 only when the extreme flag is set and the EC reports mode 1.
        if (!customRuntime && IsNucLike() && WpfBackend.NucExtremeActive &&
            WpfBackend.NucReadMode(out int ecExtreme) && ecExtreme == 1)
            return 5;

        if (customRuntime)
        {
            if (LocalOnlyCustomMachine)
                return 3;
            // Under a custom mode, a probe value of 0 or 2 passes through and anything else
            // becomes 3.
            int probeMode = probe.CurrentMode;
            if (probeMode == 0 || probeMode == 2) return probeMode;
            return 3;
        }

        // 星曜性能档可读时，视觉档取其运行配置；不可用时继续走下面的 NUC/探针路径。
        if (XingyaoPerfApplicable() &&
            WpfBackend.XingyaoReadVisualMode(out int xyMode, out _))
            return xyMode;

        if (IsNucLike())
        {
            if (WpfBackend.NucReadMode(out int ecMode))
            {
                // 非极限模式时清掉极限标记。
                if (ecMode != 1) WpfBackend.NucClearExtremeMarker();
                if (ecMode == 1 && WpfBackend.NucExtremeActive)
                    return 5;          // 极限平衡
                return ecMode;
            }

            // 读不到 EC 模式时，先用活动档记忆的映射。
            string explicitId = ModeSettings.ActiveModeId;
            // A blank active id falls back to the displayed id.
            if (string.IsNullOrWhiteSpace(explicitId))
                explicitId = PerfModeService.Instance?.DisplayedModeId;
            int selectedMode = VisualModeForId(explicitId);
            if (selectedMode >= 0) return selectedMode;
        }

        int probeVisual = probe.CurrentMode;
        // A negative probe value falls back to the recorded-id mapping, which can itself be
        // negative when no mapping exists.
        return probeVisual >= 0 ? probeVisual : VisualModeForId(
            PerfModeService.Instance?.DisplayedModeId ?? ModeSettings.ActiveModeId);
    }
    }
}
