/*
 * Restores saved keyboard and lightbar lighting at startup or after wake, and switches the
 * integrated-GPU-only power mode. Wake restore re-checks the keyboard switch, reconnects the HID
 * keyboard and replays the keyboard effect. Saved-state restore runs at most once per 5 seconds
 * and stops early if there is no probe, no user lighting intent, suspended lighting, a HID
 * keyboard still within 8 seconds of boot, or battery power with auto-off enabled. It then
 * restores the keyboard and each lightbar channel from saved power and effect values.
 * `_syncingLighting` is raised only around programmatic checkbox writes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using CalleVel;
using CalleVel.Gpu;
using CalleVel.Gpu.NVidia;
using CalleVel.Hardware;
using L_Welvolin.WpfP0.Services;
using WinForms = System.Windows.Forms;

namespace L_Welvolin.WpfP0
{
    /// <summary>
    /// WpfP0 主窗口（原作风格）。
    /// </summary>
    public partial class OriginalStyleWindow : Window
    {
        /// <summary>
        /// Runs only when a backend probe exists and the keyboard light was on before sleep or the
        /// RGB device still reports power on; a null `rgb` counts as off.
        /// </summary>
        private async Task RestoreKeyboardLightAfterWakeAsync()
        {
            if ((!_sleepKeyboardLightWasOn && WpfBackend.rgb?.KbPowerOn != true)
                || _backendProbe == null)
                return;
            try
            {
                _syncingLighting = true;
                KeyboardLightSwitch.IsChecked = true;
                _syncingLighting = false;
                // The HID connection is rebuilt before the effect is replayed, so the replay is
                // sent over the reconnected device; the result is only logged and does not gate
                // the replay.
                var reconnected = WpfBackend.ReconnectHidKeyboardForResume();
                Logger.WriteError($"[light] 唤醒重放：HID 重连={reconnected}");
                await ApplyKeyboardLightAsync(showStatus: false);
            }
            catch { }
        }

        private async Task RestoreSavedLightingStateAsync()
        {
            // The timestamp is stored before any other check, so an early-returning call still
            // uses up the window. For example, calls at ticks 10000 and 13000 differ by 3000,
            // which is under 5000, so the second call returns.
            var now = Environment.TickCount64;
            if (now - _lastLightingRestoreTick < 5000)
                return;
            _lastLightingRestoreTick = now;
            MaybeAutoWelcomeAsync(false);

            // 无探针：绝不往下走。
            if (_backendProbe == null)
                return;
            // Comparing with `!= true` also returns when `_services` is null.
            if (_services?.Lighting.HasUserLightingIntent != true)
                return;
            if (WpfBackend.IsLightingTemporarilySuspended || _lightingPowerSuspended || _lightingIdleSuspended)
                return;

            // HID 键盘启动期间：先不碰 USB，延后到稳定后再恢复一次。
            if (IsHidKeyboard())
            {
                // For example, if elapsed is 3000 ms, the retry is queued on the dispatcher to run
                // after 5000 more ms.
                var elapsed = Environment.TickCount64 - _bootTick;
                if (elapsed < 8000)
                {
                    // `_hidStartupDeferred` is never cleared here, so at most one deferred retry
                    // is ever scheduled.
                    if (!_hidStartupDeferred)
                    {
                        _hidStartupDeferred = true;
                        _ = Dispatcher.InvokeAsync(async () =>
                        {
                            await Task.Delay((int)(8000 - elapsed));
                            await RestoreSavedLightingStateAsync();
                        });
                    }
                    return;
                }
            }

            // 离电自动关灯（默认关）：开启且当前离电时，本次恢复跳过，灯保持黑灭。
            bool onBattery = System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus
                             != System.Windows.Forms.PowerLineStatus.Online;
            // `onBattery` is true for any status other than `Online`, including an unknown line
            // status.
            if (AppConfig.Is("lighting_off_on_battery") && onBattery)
            {
                Logger.WriteError("[light] 离电自动关灯已启用 ⇒ 本次不恢复灯效（可在设置里关闭该项）");
                return;
            }

            try
            {
                // Keyboard/Ctrl：恢复屏上持久开关；开时重放键盘灯效，关时停掉键盘灯。
                bool swPower = false;
                bool powerHasValue = false;
                (swPower, powerHasValue) = _services?.Lighting.LoadChannelPower("Keyboard/Ctrl") ?? (false, false);
                // Keyboard power is restored only if a value was saved, and NUC-like machines skip
                // this step entirely.
                if (powerHasValue && !IsNucLike())
                {
                    _syncingLighting = true;
                    KeyboardLightSwitch.IsChecked = swPower;
                    _syncingLighting = false;
                    if (swPower)
                    {
                        await ApplyKeyboardLightAsync(showStatus: false);
                    }
                    else
                    {
                        // HID keyboards are turned off directly on the per-key RGB device: its
                        // effect is stopped and its power state is synced to off. Other keyboards
                        // go through the power service.
                        if (IsHidKeyboard())
                        {
                            var rgb = WpfBackend.EnsurePerKeyRgb();
                            if (rgb != null && rgb.IsConnected)
                            {
                                rgb.StopCurrentEffect();
                                rgb.KbPowerSyncFromHardware(false);
                            }
                        }
                        else
                        {
                            await SetKeyboardPowerServiceAsync(false);
                        }
                    }
                }

                // Logo 与灯条为同一实体时不单独恢复 Logo，避免两路相互覆盖。
                await RestoreSavedChannelAsync("HidLightbar/Ctrl", LightStripSwitch);
                if (!IsSamePhysicalLightbar())
                    await RestoreSavedChannelAsync("HidLightbar_Logo/Ctrl", LogoLightSwitch);
                await RestoreSavedChannelAsync("HidLightbar_Hinge/Ctrl", LightHingeSwitch);
                await RestoreSavedChannelAsync("HidLightbar_Sync/Ctrl", LightSyncSwitch);

                // Recorded after all channels are restored: these values are baselines for
                // keyboard OSD change detection, with brightness -2 when unavailable. OSD is
                // silenced for 5 seconds so restore-driven changes are not announced.
                TryResumeObtazaRainbow("启动/恢复");
                _lastKeyboardPowerForOsd = _backendProbe?.Hw?.KeyboardPower;
                _lastKeyboardBrightnessOsd = _backendProbe?.Hw?.KeyboardBrightness ?? -2;
                _keyboardOsdSilentUntil = Environment.TickCount64 + 5000;

                _services?.Lighting.ApplyHardwareLightIdleTimer();
            }
            catch { }
        }

        /// <summary>
        /// Handles one channel. With no saved power it does nothing. With saved power off it only
        /// powers the channel off. With saved power on it powers the channel on, then applies the
        /// saved effect, falling back to the first entry of that channel's effect list.
        /// </summary>
        private async Task RestoreSavedChannelCoreAsync(string topic, CheckBox powerSwitch)
        {
            if (_backendProbe == null) return;

            // SYNC 模式下 Logo 与 Lightbar/Strip 是同一条实体灯条：独立的默认常亮会两路相斗复位，
            // 故对它们绝不单独再放默认灯效。
            if (topic == "HidLightbar_Logo/Ctrl" && IsSamePhysicalLightbar()) return;

            // Any topic not matched here, such as "HidLightbar_Sync/Ctrl", takes its default
            // effect from the Sync list, which matches the `default` branch of the dispatch below.
            string defaultEffect = topic switch
            {
                "HidLightbar/Ctrl" => CurrentLightbarEffectsForBackend()[0].Item1,
                "HidLightbar_Logo/Ctrl" => CurrentLogoEffectsForBackend()[0].Item1,
                "HidLightbar_Hinge/Ctrl" => LightingCatalog.HingeEffects[0].Item1,
                _ => LightingCatalog.SyncEffects[0].Item1
            };

            bool swPower = false;
            bool powerHasValue = false;
            (swPower, powerHasValue) = _services?.Lighting.LoadChannelPower(topic) ?? (false, false);
            if (!powerHasValue) return;

            _syncingLighting = true;
            powerSwitch.IsChecked = swPower;
            _syncingLighting = false;

            if (!swPower)
            {
                await SetLightPowerServiceAsync(topic, false);
                return;
            }

            // Power is set before the effect, so the effect is applied to a channel that is
            // already on.
            await SetLightPowerServiceAsync(topic, true);

            string effect = _services?.Lighting.LoadChannelEffect(topic, defaultEffect) ?? defaultEffect;
            switch (topic)
            {
                case "HidLightbar/Ctrl":
                    await SetLightbarEffectServiceAsync(effect);
                    break;
                case "HidLightbar_Logo/Ctrl":
                    await SetLogoEffectServiceAsync(effect);
                    break;
                case "HidLightbar_Hinge/Ctrl":
                    await SetHingeEffectServiceAsync(effect);
                    break;
                default:
                    await SetSyncEffectServiceAsync(effect);
                    break;
            }
        }

        /// <summary>
        /// `mode` is compared case-insensitively against ON, OFF and AUTO. AUTO turns saving on
        /// only when on battery with a single screen. For example, on AC, or on battery with two
        /// screens, AUTO resolves to off.
        /// </summary>
        private async Task SetIgpuSavingAsync(string mode)
        {
            // Re-entry guard: a call made while a switch is in progress is ignored.
            if (_igpuSavingBusy) return;

            bool autoMode = string.Equals(mode, "AUTO", StringComparison.OrdinalIgnoreCase);
            bool targetOn;
            if (string.Equals(mode, "ON", StringComparison.OrdinalIgnoreCase))
            {
                targetOn = true;
            }
            else if (string.Equals(mode, "OFF", StringComparison.OrdinalIgnoreCase))
            {
                targetOn = false;
            }
            else if (autoMode)
            {
                bool onAc = WinForms.SystemInformation.PowerStatus.PowerLineStatus
                            == WinForms.PowerLineStatus.Online;
                bool hasExternalScreen = WinForms.Screen.AllScreens.Length > 1;
                targetOn = !onAc && !hasExternalScreen;
            }
            else
            {
                // Any other mode reports a status and returns before the busy flag is set.
                StatusText.Text = "EC 模式只支持开/关/自动";
                return;
            }

            _igpuSavingBusy = true;
            VisualiseIgpuSaving();
            bool forcedClose = false;
            try
            {
                // Occupying dGPU applications are checked only when turning saving on. The filter
                // receives this process's ID and session ID, and only its result is offered for
                // closing.
                if (targetOn && NvidiaGpuControl.TryGetActiveDgpuApplications(out var apps))
                {
                    var closable = DgpuApplicationSafety.FilterClosable(
                        apps,
                        Environment.ProcessId,
                        Process.GetCurrentProcess().SessionId);
                    if (closable.Count > 0)
                    {
                        string names = string.Join("\n", closable.Select(app => app.ProcessName));
                        var result = MessageBox.Show(
                            $"独显存在占用：\n\n{names}\n\n是否强制开启核显省电？",
                            "L-Welvolin",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);
                        // Declining returns inside the try, so `finally` still clears the busy
                        // flag, but the final `VisualiseIgpuSaving` call is skipped.
                        if (result != MessageBoxResult.Yes)
                        {
                            StatusText.Text = "已取消：未强制开启核显省电";
                            return;
                        }

                        WpfBackend.IgpuKillClosableOccupants(out _);
                        forcedClose = true;
                        // A short pause after closing the occupants, before the mode switch is
                        // attempted.
                        await Task.Delay(500);
                    }
                }

                bool targetConfirmed = false;
                string detail = "";
                // The interop call runs off the UI thread; `targetConfirmed` and `detail` are
                // captured and read after the await.
                await Task.Run(() =>
                {
                    targetConfirmed = targetOn
                        ? WelvolinHardwareInterop.SafeEnterIgpuOnlyMode(out detail)
                        : WelvolinHardwareInterop.SafeLeaveIgpuOnlyMode(out detail);
                });
                if (targetConfirmed)
                {
                    // State and the auto flag (1 for AUTO, 0 otherwise) are persisted and flushed
                    // only after the switch is confirmed.
                    WpfBackend.SetAcpiIgpuOnlyState(targetOn);
                    AppConfig.Set("acpi_igpu_auto", autoMode ? 1 : 0);
                    AppConfig.Flush();
                    // 由我们亲手强制关掉占用者后开启核显省电 ⇒ 标记静默；关核显省电时清除。
                    if (targetOn && forcedClose)
                        WpfBackend.IgpuMarkForcedSilence();
                    if (!targetOn)
                        WpfBackend.IgpuClearForcedSilence();
                    StatusText.Text = autoMode
                        ? "核显省电自动模式已启用"
                        : targetOn
                        ? "核显省电已开启"
                        : "独显已恢复";
                }
                else
                {
                    // On failure nothing is persisted, and the interop detail text is appended to
                    // the status message.
                    StatusText.Text = (targetOn ? "核显省电开启失败：" : "独显恢复失败：") + detail;
                }

                VisualiseIgpuSaving();
            }
            finally
            {
                // Always cleared, including after the cancel return and after exceptions from the
                // interop or the dialog.
                _igpuSavingBusy = false;
            }
        }
    }
}
