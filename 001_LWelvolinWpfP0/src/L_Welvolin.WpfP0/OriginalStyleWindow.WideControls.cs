/*
 * Part of the main window class: internal members, most named Wide…, let another view read and
 * drive this window's controls and backend services. The performance-key override dispatches on a
 * configured action and returns whether it consumed the press. The mode, GPU, calibration and
 * display-effect setters mostly set a control and then call that control's existing click handler,
 * so the control remains where the state lives. Lighting calls show an OSD first and then apply
 * through per-key RGB, keyboard intents or light intents. Refresh-rate changes verify the rate the
 * system reports before marking a button as selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.Gpu;
using CalleVel.Display;
using CalleVel.Hardware;
using CalleVel.Mode;

namespace L_Welvolin.WpfP0
{
    public partial class OriginalStyleWindow : Window
    {
        /// <summary>
        /// Returns true when the configured action handled the key here, and false to leave the
        /// press to the default mode cycle. It acts only in EC mode. "quick", "app" and "cycle" are
        /// matched case-insensitively, and any other value falls through to false.
        /// </summary>
        private async Task<bool> TryHandlePerformanceKeyOverrideAsync()
        {
            // A missing setting becomes "mode", which matches no branch below, so the method ends
            // at the final return false.
            string action = AppConfig.GetString("perf_key_action", null)
                            ?? "mode";
            if (!WpfBackend.EcModeActive)
            {
                Logger.WriteErrorIfChanged("perfkey-override-nonec", "[perfkey] 改绑动作=" + action + " · 当前不是 EC 模式 ⇒ 交给默认循环");
                return false;
            }

            if (string.Equals(action, "quick", StringComparison.OrdinalIgnoreCase))
            {
                string key = AppConfig.GetString("perf_key_quick", null) ?? "";
                // A blank or whitespace-only quick-switch key falls back to "fanboost".
                if (string.IsNullOrWhiteSpace(key)) key = "fanboost";
                bool okQuick = await DashboardCommands.ToggleQuickAsync(key);
                StatusText.Text = (okQuick ? WpfStrings.L("已触发快捷开关：", "Triggered quick switch: ") : WpfStrings.L("快捷开关失败：", "Quick switch failed: "))
                                  + QuickSwitchService.DisplayLabel(key);
                // Returns true even when the toggle failed, because the press was consumed; the
                // failure appears only in the status text.
                return true;
            }

            if (string.Equals(action, "app", StringComparison.OrdinalIgnoreCase))
            {
                bool ok = AppLauncherService.LaunchRememberedOrPick();
                StatusText.Text = ok ? WpfStrings.L("已启动应用。", "Application launched.") : WpfStrings.L("应用未启动。", "Application not launched.");
                return true;
            }

            if (string.Equals(action, "cycle", StringComparison.OrdinalIgnoreCase))
            {
                // May try to create the service on demand (see EnsurePerfModeService); null means
                // the default cycle handles the press.
                PerfModeService? perf = EnsurePerfModeService();
                if (perf == null)
                {
                    Logger.WriteErrorIfChanged("perfkey-override-noservice", "[perfkey] 改绑动作=cycle · 自定义档服务不可用 ⇒ 回退默认档位循环");
                    StatusText.Text = WpfStrings.L("自定义档服务未就绪，已按默认循环切档。", "Custom profile service not ready; used default cycle.");
                    return false;
                }

                var customModes = perf.Modes.Where(mode => mode.IsCustom).ToList();
                Logger.WriteErrorIfChanged("perfkey-override-cycle-" + customModes.Count,
                    "[perfkey] 改绑动作=cycle · 自定义档数=" + customModes.Count + " · 当前档=" + perf.ActiveModeId);
                // With no custom profiles, returning false hands the press back to the default
                // cycle.
                if (customModes.Count == 0)
                {
                    Logger.WriteErrorIfChanged("perfkey-override-cycle-none", "[perfkey] 改绑动作=cycle · 本机没有任何自定义档 ⇒ 回退默认档位循环");
                    StatusText.Text = WpfStrings.L("本机还没有自定义配置，已按默认循环切档。", "No custom profile yet; used default cycle.");
                    return false;
                }
                // Example: customs [A, B, C] with C active gives index 2, and (2 + 1) % 3 = 0
                // selects A. When the active mode is not a custom one, the index is -1 and A is
                // chosen.
                int current = customModes.FindIndex(mode => string.Equals(mode.Id, perf.ActiveModeId, StringComparison.OrdinalIgnoreCase));
                PerfModeDefinition next = current < 0 ? customModes[0] : customModes[(current + 1) % customModes.Count];
                var result = await perf.ActivateAsync(next.Id, "custom-button-cycle", true);
                // A null result makes the comparison false, so success needs a non-null result
                // whose AnyFailed is false.
                bool ok = result?.AnyFailed == false;
                StatusText.Text = (ok ? WpfStrings.L("已切换自定义配置：", "Custom profile switched: ") : WpfStrings.L("切换自定义配置失败：", "Custom profile switch failed: "))
                                  + (next.UserName ?? next.Id);
                // The OSD is shown only after a successful switch; the label falls back to the id
                // when the profile has no user name.
                if (ok) OsdService.Show(string.Empty, WpfStrings.OsdPerformance, next.UserName ?? next.Id);
                return true;
            }

            // Unrecognised actions, including the default "mode", leave the press to the default
            // cycle.
            return false;
        }

        /// <summary>返回 Perf 服务；为 null 表示本机运行期无法创建（宿主回退默认档位循环）。</summary>
        private PerfModeService? EnsurePerfModeService()
        {
            // Returns the existing instance when there is one. Otherwise it asks the backend to
            // build it and reads Instance again. If Instance is still null after a reported
            // success, that null is returned like a failure. Exceptions are logged and give null.
            PerfModeService? svc = PerfModeService.Instance;
            if (svc != null) return svc;
            try
            {
                if (!WpfBackend.EnsurePerfModeService()) { Logger.WriteError("[perfkey] 自定义档服务补建失败"); return null; }
                PerfModeService? created = PerfModeService.Instance;
                Logger.WriteError("[perfkey] 自定义档服务缺省补建成功");
                return created;
            }
            catch (Exception ex)
            {
                Logger.WriteError("[perfkey] 自定义档服务补建失败：" + ex.GetType().Name + " " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Activates the custom mode id only if it starts with "custom". Any other outcome (no
        /// service, a non-custom id, ModeSwitched not true, or an exception) falls back to
        /// SwitchModeAsync(3).
        /// </summary>
        private async Task WideActivateCustomModeAsync()
        {
            PerfModeService? perf = PerfModeService.Instance;
            string customModeId = ResolveCustomModeId();
            if (perf != null && !string.IsNullOrWhiteSpace(customModeId)
                && customModeId.StartsWith("custom", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var result = await perf.ActivateAsync(customModeId, "wide-home", true);
                    if (result?.ModeSwitched == true)
                    {
                        // Refreshes here before returning, because the early return skips the
                        // refresh that follows the fallback.
                        RefreshFromBackend();
                        RefreshWideCustomEditor();
                        return;
                    }
                }
                catch (Exception ex) { Logger.WriteLine("[perfmode] 宽屏切自定义失败，回退 ChangeMode(3): " + ex.Message); }
            }
            await SwitchModeAsync(3);
            RefreshWideCustomEditor();
        }

        internal void RefreshWideCustomEditor()
        {
            // Does nothing while no wide window exists.
            _wideWindow?.RefreshCustomModeEditor();
        }

        internal void WideSetMode(int mode, bool? silentTurbo = null)
        {
            // Only mode 1 with an explicit silent/turbo choice and a live backend probe takes the
            // direct path. Every other call goes through RequestMode.
            if (mode == 1 && silentTurbo.HasValue && _backendProbe != null)
            {
                // Records the pending mode and the time before the switch starts; the switch task
                // is not awaited.
                _pendingMode = mode; _pendingModeTick = Environment.TickCount64;
                _ = SwitchModeAsync(1, silentTurbo);
            }
            else
            {
                RequestMode(mode);
            }
        }
        internal void WideSetGpuMode(int mode)
        {
            // 0, 1 and 2 map to the eco, hybrid and direct buttons, and any other value is
            // ignored. Reusing the click handler keeps button state and behaviour identical to a
            // click.
            var autoBtn = mode switch { 0 => GpuEcoButton, 1 => GpuHybridButton, 2 => GpuDirectButton, _ => null };
            if (autoBtn != null) GpuMode_Click(autoBtn, new RoutedEventArgs());
        }

        internal async void WideSetRefresh(int hertz)
        {
            // Without a backend probe nothing is changed and no status is written.
            if (_backendProbe == null) return;
            var autoOn = AppConfig.Is("screen_auto");
            int rc = 0;
            bool ok;
            try
            {
                rc = ScreenNative.SetRefreshRate(null, hertz);
                ok = ScreenNative.IsDisplayChangeSuccess(rc);
                if (!ok) Logger.WriteLine("[refresh] Win32 切换返回 rc=" + rc);
            }
            catch (Exception ex)
            {
                ok = false;
                Logger.WriteLine("[refresh] Win32 切换失败：" + ex.Message);
            }

            if (ok)
            {
                // -1 means no valid reading yet.
                int trusted = -1;
                // Polls up to six times, waiting 150 ms before each retry (about 750 ms at most),
                // until the reported rate is within 2 Hz of the request.
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    if (attempt > 0) await Task.Delay(150);
                    trusted = ScreenNative.GetRefreshRate(null);
                    if (trusted > 0 && Math.Abs(trusted - hertz) <= 2) break;
                }
                // Example: requesting 165 and reading 164 selects 164. If every read stays at 60,
                // the requested 165 is selected instead.
                var selection = trusted > 0 && Math.Abs(trusted - hertz) <= 2 ? trusted : hertz;
                SelectMiniRefreshButton(selection);
            }

            // The request goes to the connected controller even when the Win32 change failed.
            if (WpfBackend.MachineGcuConnected) _ = _backendProbe.SwitchRefreshRateAsync(hertz);
            if (autoOn && ok) ToastService.Show(WpfStrings.DisplayRefreshAutoWarn, false);
            StatusText.Text = ok
                ? (autoOn
                    ? WpfStrings.DisplayRefreshSentPrefix + hertz + " Hz · " + WpfStrings.DisplayRefreshAutoWarn
                    : WpfStrings.DisplayRefreshSentPrefix + hertz + " Hz")
                : WpfStrings.DisplayRefreshFailedPrefix + hertz + " Hz";
            // The restart notice is added only when return code 1 was also accepted as success.
            if (ok && rc == 1)
                StatusText.Text += " · " + WpfStrings.L("需要重启后生效", "Restart required");
            // Runs on every path, so refresh-rate state is resynchronised after both success and
            // failure.
            SyncRefreshRateState();
        }
        /// <summary>
        /// Precedence: HID keyboard effects first, then EC effects, then the single-zone list for a
        /// NUC-only machine without a connected RGB device, then firmware effects for the keyboard
        /// type. Any exception gives an empty array.
        /// </summary>
        internal (string Key, string Label)[] WideKeyboardEffects()
        {
            try
            {
                var hw = WpfBackend.Hw;
                if (hw != null && IsHidKeyboard())
                {
                    // The "hid:" prefix marks these keys; WideApplyLightAsync parses the number
                    // after it to get the wire mode.
                    return LightingCatalog.VisibleHidEffects(hw.Capabilities.KeyboardType)
                        .Select(item => ("hid:" + item.Item1, item.Item2)).ToArray();
                }
                if (EcKeyboardActive) return EcKeyboardEffects();
                if (hw != null && hw.IsNucOnly)
                {
                    // If this condition is false on a NUC-only machine, control falls through to
                    // the generic firmware list below.
                    if (WpfBackend.rgb?.IsConnected != true && WpfBackend.IsNucSingleZoneKeyboard())
                        return _services?.Lighting.SingleZoneFirmwareKeyboardEffects.Select(item => (item.Item1, item.Item2)).ToArray() ?? Array.Empty<(string Key, string Label)>();
                }
                // Without hardware info the keyboard type is 0.
                int kbType = hw?.Capabilities.KeyboardType ?? 0;
                var fallback = _services?.Lighting.VisibleFirmwareKeyboardEffects(kbType).Select(item => (item.Item1, item.Item2)).ToArray()
                    ?? Array.Empty<(string Key, string Label)>();
                // An empty list, including the case where _services is null, is replaced by a
                // single white-backlight entry.
                return fallback.Length > 0 ? fallback
                    : new[] { ("Single", WpfStrings.LightSingleWhiteBacklight) };
            }
            catch { return Array.Empty<(string Key, string Label)>(); }
        }

        internal async Task<bool> WideApplyWhiteBacklightAsync(int level, bool on)
        {
            // EC white keyboards take a level of 0 when off, 2 when level is 2 or more, and 1
            // otherwise.
            if (EcKeyboardWhite) return ApplyEcWhiteKeyboard(on ? (level >= 2 ? 2 : 1) : 0);
            var service = _backendProbe?.Service ?? WpfBackend.Service;
            if (service == null) return false;
            try
            {
                // With a probe, power goes through the window helper; without one, it goes
                // straight to the service.
                if (!on) return _backendProbe != null ? await SetKeyboardPowerServiceAsync(false) : await service.SetKeyboardPower(false);
                // The power-on result is not checked; only the brightness call below decides the
                // return value.
                if (_backendProbe != null) await SetKeyboardPowerServiceAsync(true); else await service.SetKeyboardPower(true);
                // Example: level 1 sends mode 2, and level 3 sends mode 4.
                int mode = level >= 2 ? 4 : 2;
                return await service.SetKeyboardBrightnessPreservingEffect(mode);
            }
            catch { return false; }
        }

        /// <summary>
        /// Decides whether the keyboard OSD shows the two-step white scale. EC state wins first;
        /// then machines without keyboard support, the machines excluded by MachineIsObtaza, and
        /// HID keyboards count as not white. Any exception counts as not white.
        /// </summary>
        private static bool IsWhiteBacklightForOsd()
        {
            var hw = WpfBackend.HwOrProgram;
            try
            {
                if (EcKeyboardActive) return EcKeyboardWhite;
                if (hw == null || !hw.SupportsKeyboard || WpfBackend.MachineIsObtaza) return false;
                if (IsHidKeyboard()) return false;
                if (WpfBackend.MachineIsWujieSmuApu) return true; // 纯白单档固件
                // A keyboard type with no visible firmware effects is treated as white-only.
                return LightingFacts.VisibleFirmwareKeyboardEffects(hw.Capabilities.KeyboardType).Count == 0;
            }
            catch { return false; }
        }

        /// <summary>精细灯条/Logo 的等级灯光 OSD 应与键盘一致：有限档显示 x/N，支持多档的机型按设备支持的数值档位显示。</summary>
        private static bool IsGradeLightTopicForOsd(string topic)
            => (string.Equals(topic, "HidLightbar/Ctrl", StringComparison.Ordinal)
                || string.Equals(topic, "HidLightbar_Logo/Ctrl", StringComparison.Ordinal))
               && WpfBackend.Hw is { } hw && !WpfBackend.MachineIsObtaza
               && WpfBackend.DgpuGeneration == DgpuGenerationKind.Gen3;

        /// <summary>OSD 渠道标题（与 WpfStrings 对应）。</summary>
        internal static string LightChannelTitle(string topic) => topic switch
        {
            "Keyboard/Ctrl" => WpfStrings.LightingKeyboard,
            "HidLightbar/Ctrl" => WpfStrings.LightingStrip,
            "HidLightbar_Logo/Ctrl" => WpfStrings.LightingLogo,
            "HidLightbar_Hinge/Ctrl" => WpfStrings.LightingHinge,
            "HidLightbar_Sync/Ctrl" => WpfStrings.LightingSync,
            _ => WpfStrings.OsdLighting,
        };

        /// <summary>OSD glyph for a light channel's power state.</summary>
        internal static string LightChannelGlyph(string topic) => topic switch
        {
            "Keyboard/Ctrl" => "\uE765",
            "HidLightbar/Ctrl" => "\uE706",
            "HidLightbar_Logo/Ctrl" => "\uE82F",
            "HidLightbar_Hinge/Ctrl" => "\uE781",
            "HidLightbar_Sync/Ctrl" => "\uE895",
            _ => "\uE706",
        };

        /// <summary>灯光 OSD 的档位文案（纯展示，对齐键盘的 x/N）：白灯 x/2；彩色 ≤4 档 x/4，否则固件 0-100。</summary>
        internal static string LightLevelText(string topic, int light, bool white)
        {
            // Clamping to 1..2 means even 0 shows "1/2". Example: light 3 shows "2/2".
            if (white) return Math.Clamp(light, 1, 2) + "/2";
            // Example: 3 shows "3/4", -1 shows "0/4", and 60 shows "60%".
            if (string.Equals(topic, "Keyboard/Ctrl", StringComparison.Ordinal) || IsGradeLightTopicForOsd(topic))
                return (light <= 4 ? Math.Clamp(light, 0, 4) + "/4" : Math.Clamp(light, 0, 100) + "%");
            // Other channels scale levels by 25. Example: 2 shows "50%", and 5 is clamped to
            // "100%".
            return Math.Clamp(light * 25, 0, 100) + "%";
        }

        /// <summary>
        /// Shows the OSD before applying, so it reflects the request rather than the outcome. It
        /// returns false with no probe, no RGB device or services, or on any exception.
        /// </summary>
        internal async Task<bool> WideApplyLightAsync(string topic, string effect, int light, int speed, int colorArgb, bool on, bool channelPowerOsd = false)
        {
            _ = _backendProbe?.Hw;
            if (_backendProbe == null) return false;
            try
            {
                if (channelPowerOsd && string.Equals(topic, "Keyboard/Ctrl", StringComparison.Ordinal))
                {
                    // 用户显式开关会同步改变键盘背光开关和当前档位；这不是 Fn 硬键亮度变化，
                    // 不能让单次轮询唤起 OSD。
                    _lastKeyboardBrightnessOsd = -2;
                    // -2 and null reset the remembered brightness and power, and the tick value
                    // opens a 2000 ms window in which keyboard OSD stays quiet.
                    _lastKeyboardPowerForOsd = null;
                    _keyboardOsdSilentUntil = Environment.TickCount64 + 2000L;
                }

                if (channelPowerOsd)
                {
                    OsdService.Show(LightChannelGlyph(topic), LightChannelTitle(topic), on ? WpfStrings.StateOn : WpfStrings.StateOff);
                }
                else
                {
                    // Only the keyboard topic can use the white x/2 scale.
                    bool white = string.Equals(topic, "Keyboard/Ctrl", StringComparison.Ordinal) && IsWhiteBacklightForOsd();
                    OsdService.Show(LightChannelGlyph(topic), WpfStrings.OsdLighting, on ? LightLevelText(topic, light, white) : WpfStrings.StateOff);
                }

                if (string.Equals(topic, "Keyboard/Ctrl", StringComparison.Ordinal))
                {
                    if (IsHidKeyboard() && effect.StartsWith("hid:", StringComparison.Ordinal))
                    {
                        // "hid:9" gives wire mode 9; a suffix that is not a number gives 1.
                        int wireMode = int.TryParse(effect.AsSpan(4), out var parsed) ? parsed : 1;
                        var rgb = WpfBackend.EnsurePerKeyRgb();
                        if (rgb == null) return false;
                        // The slider is in level units (1-4); the per-key brightness is 1-100 percent.
                        rgb.Brightness = Math.Clamp(light <= 4 ? light * 25 : light, 1, 100);
                        var picked = System.Drawing.Color.FromArgb(colorArgb);
                        // Only wire modes 0, 3 and 9 take the picked color; other modes leave the
                        // stored colors unchanged.
                        if (wireMode == 0) rgb.BreathColor = picked;
                        else if (wireMode == 3) rgb.ReactiveColor = picked;
                        else if (wireMode == 9) rgb.StaticColor = picked;
                        return await ApplyHidKeyboardAsync(wireMode, on, true, true);
                    }
                    if (_services == null) return false;
                    var kbResult = await _services.Intents.DispatchAsync(new SetKeyboardIntent(effect, light, speed, colorArgb, on));
                    return kbResult.Ok;
                }
                if (_services == null) return false;
                var lightResult = await _services.Intents.DispatchAsync(new SetLightIntent(topic, effect, light, speed, colorArgb, on));
                return lightResult.Ok;
            }
            catch { return false; }
        }

        /// <summary>
        /// Created on first use and cached in the field, with the services, the backend probe and
        /// the water-cooler routing callback.
        /// </summary>
        internal IDashboardCommands DashboardCommands => _dashboardCommands ??= new L_Welvolin.WpfP0.Services.DashboardCommands(_services, _backendProbe, EnsureWaterCoolerRouting);

        internal async Task<bool> WideToggleQuickAsync(string key)
        {
            return await DashboardCommands.ToggleQuickAsync(key);
        }
        internal string WidePerformanceText
        {
            // If reading the text throws, a prefix plus a dash is shown.
            get { try { return CurrentModeText.Text; } catch { return WpfStrings.CurrentPrefix + "—"; } }
        }
        internal string WideGpuModeText
        {
            get
            {
                try
                {
                    // Checked in the order eco, direct, hybrid; the first checked button wins.
                    if (GpuEcoButton.IsChecked == true) return WpfStrings.CurrentPrefix + WpfStrings.GpuEcoMode;
                    if (GpuDirectButton.IsChecked == true) return WpfStrings.CurrentPrefix + WpfStrings.GpuDirectMode;
                    if (GpuHybridButton.IsChecked == true) return WpfStrings.CurrentPrefix + WpfStrings.GpuHybridMode;
                    return WpfStrings.CurrentPrefix + "—";
                }
                catch { return WpfStrings.CurrentPrefix + "—"; }
            }
        }

        /// <summary>Mini 与宽屏同步「出厂 + 用户自定义」校准档；在用户校准设置窗中增删 ICC 后调用。</summary>
        internal void WideSyncCustomCalibrationTiers()
        {
            try
            {
                // User ICC files exclude factory profiles; combo items tagged 999 stand for these
                // files and are matched by their text, ignoring case.
                var files = IccHelper.ListCustomIccFiles().Where(file => !IccHelper.IsFactoryIcc(file)).ToList();
                // Walks backwards so RemoveAt does not shift items not yet visited; index 0 is
                // never examined or removed.
                for (int i = CalibrationCombo.Items.Count - 1; i >= 1; i--)
                {
                    if (CalibrationCombo.Items[i] is not ComboBoxItem item) continue;
                    if (item.Tag is not int tag || tag != 999) continue;
                    string text = item.Content?.ToString() ?? "";
                    bool exists = false;
                    foreach (var f in files)
                        if (string.Equals(f, text, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
                    if (!exists) CalibrationCombo.Items.RemoveAt(i);
                }
                // Then appends, at the end, a tagged item for each file not already listed, so
                // repeated calls add no duplicates.
                foreach (var f in files)
                {
                    bool exists = false;
                    foreach (var obj in CalibrationCombo.Items)
                    {
                        if (obj is ComboBoxItem item && item.Tag is int tag && tag == 999
                            && string.Equals(item.Content?.ToString(), f, StringComparison.OrdinalIgnoreCase))
                        { exists = true; break; }
                    }
                    if (!exists)
                    {
                        var iccItem = new ComboBoxItem();
                        iccItem.Content = f;
                        iccItem.Tag = 999;
                        CalibrationCombo.Items.Add(iccItem);
                    }
                }
            }
            catch (Exception ex) { Logger.WriteLine("[calib] 档位同步失败（已吞掉）：" + ex.Message); }
        }

        /// <summary>校准设置窗关闭后刷新档位菜单并按用户配置设开关 + 档位。</summary>
        internal void NotifyCustomCalibrationChanged()
        {
            try
            {
                // Items are synced before ReloadCalibrationUi so the reload sees the current list.
                WideSyncCustomCalibrationTiers();
                ReloadCalibrationUi();
            }
            catch (Exception ex) { Logger.WriteLine("[calib] 刷新小窗档位失败（已吞掉）：" + ex.Message); }
            // Sits in its own try so a failure in the compact-window refresh still lets the wide
            // window reload.
            try { _wideWindow?.ReloadCalibrationOptions(); }
            catch (Exception ex) { Logger.WriteLine("[calib] 刷新宽屏档位失败（已吞掉）：" + ex.Message); }
        }

        internal (bool On, (string Name, object? Tag)[] Options, int SelectedIndex) WideCalibration()
        {
            var items = new List<(string Label, object? Tag)>();
            // Items that are not ComboBoxItem are left out of Options.
            foreach (var obj in CalibrationCombo.Items)
            {
                if (obj is ComboBoxItem item)
                    items.Add((item.Content?.ToString() ?? "", item.Tag));
            }
            return (CalibrationSwitch.IsChecked == true, items.ToArray(), CalibrationCombo.SelectedIndex);
        }
        internal void WideSetCalibrationEnabled(bool enabled)
        {
            CalibrationSwitch.IsChecked = enabled;
            // Setting IsChecked in code does not raise Click, so the handler is called directly to
            // apply the change.
            CalibrationSwitch_Click(CalibrationSwitch, new RoutedEventArgs());
        }
        internal void WideSetCalibrationIndex(int index)
        {
            // Out-of-range indices are ignored.
            if (index >= 0 && index < CalibrationCombo.Items.Count) CalibrationCombo.SelectedIndex = index;
        }
        internal void WideOpenCalibrationSettings()
        {
            CalibrationSettings_Click(CalibrationSettingsButton, new RoutedEventArgs());
        }
        internal (bool On, (string Name, object? Tag)[] Options, int SelectedIndex) WideDisplayEffect()
        {
            var items = new List<(string Label, object? Tag)>();
            foreach (var obj in DisplayEffectCombo.Items)
            {
                if (obj is ComboBoxItem item)
                    items.Add((item.Content?.ToString() ?? "", item.Tag));
            }
            return (DisplayEffectSwitch.IsChecked == true, items.ToArray(), DisplayEffectCombo.SelectedIndex);
        }
        internal void WideSetDisplayEffectEnabled(bool enabled)
        {
            // As with calibration, the handler is called directly because setting IsChecked in
            // code raises no Click.
            DisplayEffectSwitch.IsChecked = enabled;
            DisplayEffectSwitch_Click(DisplayEffectSwitch, new RoutedEventArgs());
        }
        internal string WideSelectedDisplayEffectMode()
        {
            // Any exception yields an empty string.
            try { return SelectedDisplayEffectMode(); } catch { return ""; }
        }
        internal void WideSetDisplayEffectIndex(int index)
        {
            if (index >= 0 && index < DisplayEffectCombo.Items.Count) DisplayEffectCombo.SelectedIndex = index;
        }
        internal async Task WideApplyDisplayEffectModeAsync(int index)
        {
            if (_backendProbe == null) return;
            // An out-of-range index or a missing probe changes nothing.
            if (index < 0 || index >= DisplayEffectCombo.Items.Count) return;
            // The flag is raised only while the selection changes, and the mode is then applied
            // once explicitly.
            _syncingDisplayEffect = true;
            DisplayEffectCombo.SelectedIndex = index;
            _syncingDisplayEffect = false;
            await ApplySelectedDisplayEffectModeAsync();
        }
        internal void WideOpenDisplayEffectEditor()
        {
            DisplayEffectEdit_Click(DisplayEffectEditButton, new RoutedEventArgs());
        }
        internal (bool Enabled, int Axis) WideBatteryLimitSlider()
        {
            // The slider value is rounded to the nearest integer.
            return (ChargeSliderToggle.IsChecked == true, (int)Math.Round(BatteryLimitSlider.Value));
        }
        internal void WideSetBatteryLimitSlider(int value)
        {
            // Example: 30 becomes 40, and 120 becomes 100.
            BatteryLimitSlider.Value = Math.Clamp(value, 40, 100);
        }
        internal event Action? WideUiVisibilityChanged;

        /// <summary>核显省电是否支持热切（支持显卡热切 + 当前为混合模式 + 无待重启的显卡切换）。</summary>
        internal bool WideIgpuSavingSupported
        {
            // All three must hold: hot-swap support, the probe in auto (hybrid) GPU mode, and no
            // GPU change waiting for a restart. A missing probe makes the second condition false.
            get { return WpfBackend.SupportsGpuHotSwap && _backendProbe?.CurrentGpuMode == BackendProbe.GcuModeAuto && _backendProbe?.HasPendingGpuRestart != true; }
        }
        /// <summary>核显省电当前档。</summary>
        internal int WideIgpuSavingMode => WpfBackend.IgpuOnlySaveMode;
        /// <summary>
        /// Passes the mode straight to SwitchIgpuSavingAsync.
        /// </summary>
        internal async Task WideSetIgpuSavingAsync(string mode) => await SwitchIgpuSavingAsync(mode);
    }
}
