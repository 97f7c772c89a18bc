/*
 * Replays the last saved lighting settings once per start-up: the keyboard first, then the
 * lightbar, logo, hinge and sync channels in that order. RunOnceAsync checks four gates in turn:
 * hardware present, saved intent on disk, lighting not suspended, and lights-off-on-battery not in
 * force. Only after all four pass does it wait and then write. The keyboard uses a route picked by
 * hardware kind. Every other channel goes through RestoreChannelAsync for capability, hide and
 * saved-state checks, then through ApplyChannelAsync for the actual write.
 */
using L_Welvolin.WpfP0.Resources;
using CalleVel;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;
using System;
using System.Threading.Tasks;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// 每次启动都把最后一次保存的灯光“再点亮一遍”。
    ///
    /// 刻意不做的事：
    /// - 不重试，失败就认。
    /// - 没保存过灯光时不写任何灯光命令（不覆盖固件态）。
    /// - 能力位判定不支持的通道（channel==None）整体跳过，不写任何灯光命令。
    /// </summary>
    internal static class LightingStartupRestore
    {
        /// <summary>
        /// These topics key the LightingSettingsStore lookups. The four channel topics are also
        /// passed to the service and compared ordinally in ApplyChannelAsync to pick a local route,
        /// so renaming one changes both the saved record read and the route taken.
        /// </summary>
        private const string KeyboardTopic = "Keyboard/Ctrl";
        private const string LightbarTopic = "HidLightbar/Ctrl";
        private const string LogoTopic = "HidLightbar_Logo/Ctrl";
        private const string HingeTopic = "HidLightbar_Hinge/Ctrl";
        private const string SyncTopic = "HidLightbar_Sync/Ctrl";

        /// <summary>
        /// UI override key for the lightbar channel. A "hide" value skips the
        /// startup replay for this channel.
        /// </summary>
        internal const string StripUiKey = "light_strip_ui";
        /// <summary>
        /// UI override key for the logo channel — same semantics as
        /// <see cref="StripUiKey"/>.
        /// </summary>
        internal const string LogoUiKey = "light_logo_ui";

        /// <summary>
        /// 重放入口：<paramref name="hw"/> 为后端就绪后拿到的硬件实例。
        /// </summary>
        internal static async Task RunOnceAsync(WelvolinHw hw)
        {
            // One catch covers every step. An exception from FeatureGate or a keyboard route ends
            // the run, and the channels after it are not replayed.
            try
            {
                // Every gate below returns before the delay, so a skipped replay costs no waiting;
                // only a run that will write hardware sleeps.
                if (hw == null)
                {
                    Logger.WriteLine("[light-restore] 后端未就绪 ⇒ 跳过灯光重放");
                    return;
                }

                // Only replay when this machine already has a persisted lighting intent.
                // Never overwrite EC/WMI firmware state on a fresh device.
                if (!LightingSettingsStore.HasPersistedLightingIntent())
                {
                    Logger.WriteLine("[light-restore] 磁盘上没有本机灯光设置 ⇒ 不覆盖固件状态");
                    return;
                }

                if (WpfBackend.IsLightingTemporarilySuspended)
                {
                    Logger.WriteLine("[light-restore] 灯光临时挂起中 ⇒ 本次不重放");
                    return;
                }

                // Gate BEFORE any LED hardware byte: with lights-off-on-battery
                // active and the machine not on AC, nothing is re-lit.
                if (IsLightOffOnBatteryNow())
                {
                    Logger.WriteError("[light-restore] 离电自动关灯生效中 ⇒ 本次不点亮（保持熄灭）");
                    return;
                }

                // Wait before the first write — HID keyboards get the longer window.
                int initialDelayMs = KeyboardChannelPolicy.IsHidKeyboard(hw) ? 5000 : 3000;
                // An HID keyboard machine waits 5000 ms before the first write, any other machine
                // 3000 ms. ConfigureAwait(false) lets the writes continue without returning to the
                // captured context.
                await Task.Delay(initialDelayMs).ConfigureAwait(false);

                // Each restore is awaited before the next starts, so only one lighting write is in
                // flight at a time.
                await RestoreKeyboardAsync(hw).ConfigureAwait(false);

                await RestoreChannelAsync(hw, LightbarTopic, FeatureId.Lightbar,
                    StripUiKey, WpfStrings.LightChannelLightbar).ConfigureAwait(false);
                await RestoreChannelAsync(hw, LogoTopic, FeatureId.LogoLight,
                    LogoUiKey, WpfStrings.LightChannelLogo).ConfigureAwait(false);
                await RestoreChannelAsync(hw, HingeTopic, FeatureId.HingeLight,
                    null, WpfStrings.LightChannelHinge).ConfigureAwait(false);
                await RestoreChannelAsync(hw, SyncTopic, FeatureId.SyncLight,
                    null, WpfStrings.LightChannelSync).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // 灯光重放失败只记录，绝不挡启动。
                Logger.WriteError($"[light-restore] 灯光重放异常：{ex.GetType().Name} {ex.Message}");
            }
        }

        /// <summary>
        /// True when the lights-off-on-battery setting is on and the machine is
        /// not running on AC power.
        /// </summary>
        internal static bool IsLightOffOnBatteryNow()
        {
            if (!AppConfig.Is("lighting_off_on_battery")) return false;
            try
            {
                // Any status other than Online, including Offline and Unknown, counts as on
                // battery. If reading the status throws, the method reports false and the replay
                // goes ahead.
                return System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus
                       != System.Windows.Forms.PowerLineStatus.Online;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Picks one keyboard route, tried in this order: white-only EC light, HID RGB, GCU EC, the
        /// EC WMI power channel, then the service. A failed route is neither retried nor followed
        /// by another route.
        /// </summary>
        private static async Task RestoreKeyboardAsync(WelvolinHw hw)
        {
            if (!LightingSettingsStore.TryLoad(KeyboardTopic, out var saved))
            {
                Logger.WriteLine("[light-restore] 键盘：本机没有保存过键盘灯设置 ⇒ 不覆盖固件状态");
                return;
            }
            // A record without PowerExplicit has no on/off value to replay, so the firmware state
            // is left untouched.
            if (!saved.PowerExplicit)
            {
                Logger.WriteLine("[light-restore] 键盘：没有保存过开关状态 ⇒ 不覆盖固件状态");
                return;
            }

            // 白光单灯：只重放档位+电源
            if (EcKeyboardLight.IsWhiteOnly)
            {
                // Zero or negative levels fall back to 2 and larger values are capped at 2: Light
                // 0 gives 2, Light 1 gives 1, Light 5 gives 2.
                var lvl = Math.Clamp(saved.Light <= 0 ? 2 : saved.Light, 1, 2);
                var okW = EcKeyboardLight.TryApply(saved.PowerOn, lvl);
                Logger.WriteError($"[light-restore] 白光键盘按保存设置重放{(okW ? "成功" : "失败（不重试）")}（档位={lvl} 电源={(saved.PowerOn ? "开" : "关")}）");
                return;
            }

            // HID RGB 键盘：按保存的亮度百分比 + 效果重放。
            if (KeyboardChannelPolicy.IsHidKeyboard(hw))
            {
                var okH = WpfBackend.ReapplySavedKeyboardRgb(saved.PowerOn, saved.Effect, saved.Light, saved.BrightnessPct);
                // The log suffix shows whether BrightnessPct held a stored value (>= 0) or the
                // percentage was derived from the level.
                Logger.WriteError($"[light-restore] 单键 RGB 按保存设置重放{(okH ? "成功" : "失败（不重试）")}（效果={saved.Effect} 亮度={saved.RestoreBrightnessPercent}%{(saved.BrightnessPct >= 0 ? "·精确值" : "·档位折算")} 电源={(saved.PowerOn ? "开" : "关")}）");
                return;
            }

            // 单区键盘：先标记 GCU 通道可用，再按保存的效果/电源/档位下发。
            if (NucKeyboardLighting.IsSingleZone() && !GcuEcKeyboard.Active)
                GcuEcKeyboard.MarkActive();
            // A single-zone board was marked active just above, so it always takes the GCU route
            // here rather than the EC WMI or service route.
            bool keyboardRestoreOk;
            if (GcuEcKeyboard.Active)
            {
                // The saved percentage is turned into a level by MapPercentToLevel before being
                // sent with effect and power.
                keyboardRestoreOk = GcuEcKeyboard.ApplyFromSettings(saved.Effect, saved.PowerOn, WpfBackend.MapPercentToLevel(saved.RestoreBrightnessPercent));
            }
            else if (EcKeyboardLight.IsChannelAvailable())
            {
                // EC WMI channel: only the power state is replayed here.
                keyboardRestoreOk = EcKeyboardLight.TrySetPower(saved.PowerOn);
            }
            else
            {
                var svc = WpfBackend.Service;
                keyboardRestoreOk = svc != null && await svc.SetKeyboardPower(saved.PowerOn).ConfigureAwait(false);
                if (keyboardRestoreOk && saved.PowerOn && svc != null)
                {
                    try
                    {
                        // With no service the result is false. The effect is sent only after power
                        // succeeded and was set on. Its result is discarded and its exceptions
                        // swallowed, so keyboardRestoreOk reflects the power write alone.
                        await svc.SetKeyboardEffect(
                            saved.Effect, saved.Light, saved.Speed, "None", null,
                            true).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLine($"[light-restore] 键盘效果下发异常（已吞掉）：{ex.GetType().Name}");
                    }
                }
            }

            Logger.WriteError($"[light-restore] 键盘灯按保存设置重放{(keyboardRestoreOk ? "成功" : "失败（不重试）")}（效果={saved.Effect} 亮度={saved.Light} 电源={(saved.PowerOn ? "开" : "关")}）");
        }

        /// <summary>支持状态取 <see cref="FeatureGate"/> 的 Auto 判定（能力位驱动）。</summary>
        private static async Task RestoreChannelAsync(
            WelvolinHw hw,
            string topic,
            FeatureId feature,
            string? uiModeKey,
            string label)
        {
            // Capability is checked before the hide override and the saved record, so an
            // unsupported channel is skipped even when settings exist for it.
            var channel = FeatureGate.Get(feature, hw).Channel;
            if (channel == BackendChannel.None)
            {
                Logger.WriteLine($"[light-restore] {label}：能力位自动判定不支持（{feature} ⇒ channel=None）⇒ 跳过记忆与重放");
                return;
            }

            // Respect an explicit UI "hide" override — do not re-light the hardware
            // when the user has chosen to force-hide the Lightbar / Logo.
            if (uiModeKey != null)
            {
                // A missing key reads as "auto". Only "hide", in any letter case, skips the
                // channel; hinge and sync pass no key and are never hidden.
                var uiMode = AppConfig.GetString(uiModeKey, null) ?? "auto";
                if (string.Equals(uiMode, "hide", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.WriteLine($"[light-restore] {label}：用户在设置里强制隐藏（{uiModeKey}=hide）⇒ 跳过记忆与重放");
                    return;
                }
            }

            if (!LightingSettingsStore.TryLoad(topic, out var saved))
            {
                Logger.WriteLine($"[light-restore] {label}：本机没有保存过该通道 ⇒ 不动固件状态");
                return;
            }
            if (!saved.PowerExplicit)
            {
                Logger.WriteLine($"[light-restore] {label}：没有保存过开关状态 ⇒ 不动固件状态");
                return;
            }

            var ok = await ApplyChannelAsync(hw, topic, channel, saved, label).ConfigureAwait(false);
            Logger.WriteError($"[light-restore] {label} 按保存设置重放{(ok ? "成功" : "失败（不重试）")}（效果={saved.Effect} 亮度={saved.Light} 电源={(saved.PowerOn ? "开" : "关")}）");
        }

        /// <summary>
        /// Chooses one route by ordered checks: the lightbar when IsNucUmiFamily is set (whatever
        /// the channel), the EC WMI logo, the IteRgb channel per topic, and otherwise the shared
        /// service. Exceptions become false, so a failed channel never stops later ones.
        /// </summary>
        private static async Task<bool> ApplyChannelAsync(
            WelvolinHw hw,
            string topic,
            BackendChannel channel,
            CalleVel.Contracts.LightChannelSettings saved,
            string label)
        {
            try
            {
                if (hw.IsNucUmiFamily && string.Equals(topic, LightbarTopic, StringComparison.Ordinal))
                {
                    var okPower = CalleVel.Hardware.UmiLightbar.SetPower(saved.PowerOn);
                    // The effect is set only after power succeeded and is on. Its result is
                    // ignored, so success comes from the power write alone.
                    if (okPower && saved.PowerOn)
                        CalleVel.Hardware.UmiLightbar.SetEffect(saved.Effect, System.Drawing.Color.FromArgb(saved.ColorArgb), saved.Light);
                    return okPower;
                }
                // EC WMI 通道的 Logo 走 EC 本地写入。
                if (channel == BackendChannel.EcWmi
                    && string.Equals(topic, LogoTopic, StringComparison.Ordinal))
                {
                    var okLogo = CalleVel.Hardware.EcLogoLight.TryApply(
                        saved.Effect, saved.PowerOn, saved.Light, saved.Speed, saved.ColorArgb,
                        out var logoLocalDetail, CalleVel.Hardware.IteLightingLocal.LogoChannelOverride == 3);
                    LogLocalDetail(label, okLogo, logoLocalDetail);
                    return okLogo;
                }

                if (channel == BackendChannel.IteRgb)
                {
                    // ITE 系：直接走本地 ITE 下发。
                    var color = saved.ColorArgb;
                    if (string.Equals(topic, LightbarTopic, StringComparison.Ordinal))
                    {
                        var okBar = CalleVel.Hardware.IteLightingLocal.TryApplyLightbar(
                            saved.Effect, saved.PowerOn, saved.Light, saved.Speed, color, out var detail);
                        LogLocalDetail(label, okBar, detail);
                        return okBar;
                    }
                    if (string.Equals(topic, LogoTopic, StringComparison.Ordinal))
                    {
                        var okLogo = CalleVel.Hardware.IteLightingLocal.TryApplyLogo(
                            saved.Effect, saved.PowerOn, saved.Light, saved.Speed, color, out var detail);
                        LogLocalDetail(label, okLogo, detail);
                        return okLogo;
                    }
                    if (string.Equals(topic, HingeTopic, StringComparison.Ordinal))
                    {
                        var okHinge = CalleVel.Hardware.IteLightingLocal.TryApplyHinge(
                            saved.Effect, saved.PowerOn, saved.Light, saved.Speed, color, out var detail);
                        LogLocalDetail(label, okHinge, detail);
                        return okHinge;
                    }
                    // Only the sync topic reaches this point, since the other three returned
                    // above, and it is reported as failed.
                    Logger.WriteLine($"[light-restore] {label}：本地通道没有同步灯下发入口 ⇒ 跳过");
                    return false;
                }

                var svc = WpfBackend.Service;
                if (svc == null) return false;
                var okP = await svc.SetLightPower(topic, saved.PowerOn).ConfigureAwait(false);
                // If power is off or the power write failed, that result is returned without
                // sending an effect. When power is on, the effect write's result becomes the
                // channel result.
                if (!okP || !saved.PowerOn) return okP;
                return await svc.SetLightEffect(
                    topic, saved.Effect, saved.Light, saved.Speed, "None",
                    System.Drawing.Color.FromArgb(saved.ColorArgb), true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.WriteLine($"[light-restore] {label} 下发异常：{ex.GetType().Name} {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Logs only when the local route failed and gave a non-empty reason.
        /// </summary>
        private static void LogLocalDetail(string label, bool ok, string? detail)
        {
            if (!ok && !string.IsNullOrEmpty(detail))
                Logger.WriteLine($"[light-restore] {label} 本地通道失败原因：{detail}");
        }
    }

}
