/*
 * Drives the fan-tier row, the GPU overclock switch, and the screen colour calibration and
 * display-effect controls of the window. Fan-tier and overclock calls go through _backendProbe,
 * and the mode id taken from the checked mode button decides both the tier written and whether the
 * row shows. Calibration state lives in the AppConfig keys calib_mode, calib_enabled,
 * calib_custom_on and calib_custom_icc. InitScreenColorControls rebuilds the combos from those
 * keys and the ICC files found on disk, and the switch and combo handlers apply a profile locally
 * through IccHelper or through the probe, then write the keys back. _syncingCalibration is raised
 * while code sets calibration controls, so the switch and combo handlers return early.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using L_Welvolin;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.Display;
using CalleVel.Gpu;
using CalleVel.Hardware;
using WinForms = System.Windows.Forms;

namespace L_Welvolin.WpfP0
{
    public partial class OriginalStyleWindow : Window
    {
        // 当前模式 id，给风扇档位等分相判定用。
        private string CurrentModeId()
        {
            // Buttons are tested in this fixed order and the first checked one wins. Null means no
            // mode button is checked, which makes RefreshFanSpeedRow hide the row.
            if (TurboModeButton.IsChecked == true) return "turbo";
            if (SilentModeButton.IsChecked == true) return "silent";
            if (BalancedModeButton.IsChecked == true) return "balanced";
            if (CustomModeButton.IsChecked == true) return "custom";
            return null;
        }

        // 风扇档位行：仅在支持且当前非狂暴时才露出，并按当前模式读档/回显。
        private void RefreshFanSpeedRow()
        {
            if (_backendProbe == null) { FanSpeedRow.Visibility = Visibility.Collapsed; return; }
            string mode = CurrentModeId();
            // 狂暴模式（turbo）下行直接收起。
            bool show = _backendProbe.FanTierSupported && mode != null && mode != "turbo";
            // The row shows only when the probe reports tier support and a non-turbo mode is
            // checked; a null mode hides it as well.
            FanSpeedRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // Clearing the remembered mode means that when the row reappears, even for the same
            // mode, that mode's remembered tier is written to the firmware again.
            if (!show) { _fanTierModeApplied = null; return; }
            // The write happens only when the mode changes, compared ordinally. For example, going
            // from silent to balanced writes balanced's remembered tier once, and later refreshes
            // while still in balanced only read the tier back.
            if (!string.Equals(_fanTierModeApplied, mode, StringComparison.Ordinal))
            {
                _fanTierModeApplied = mode;
                // 切进来先把该模式记忆的档位写进固件
                _backendProbe.ApplyFanTier(_backendProbe.FanTierRemembered(mode), mode);
            }
            // Tiers 0, 1 and 2 map to slow, mid and fast; any other value leaves all three buttons
            // unchecked.
            int cur = _backendProbe.FanTierCurrent(mode);
            FanSlowButton.IsChecked = cur == 0;
            FanMidButton.IsChecked = cur == 1;
            FanFastButton.IsChecked = cur == 2;
        }

        // 点击风扇档位 → 写对应（模式, 档位）并记忆。
        private void FanSpeed_Click(object sender, RoutedEventArgs e)
        {
            if (_backendProbe == null) return;
            int tier;
            // The tier comes from which button raised the event; any other sender is ignored.
            if (sender == FanSlowButton) tier = 0;
            else if (sender == FanMidButton) tier = 1;
            else if (sender == FanFastButton) tier = 2;
            else return;
            // The mode can be null when no mode button is checked, and it is passed on as is.
            string mode = CurrentModeId();
            bool ok = _backendProbe.ApplyFanTier(tier, mode);
            // The refresh runs before the status text, so the buttons show the tier read back from
            // the probe rather than the one just clicked.
            RefreshFanSpeedRow();
            StatusText.Text = ok ? "风扇档位已切换：" + CalleVel.Hardware.EcFanTier.TierName(tier) : "风扇档位写入失败";
        }

        // GPU 超频开关。
        private async void GpuOverclock_Click(object sender, RoutedEventArgs e)
        {
            if (_backendProbe == null) return;
            // IsChecked already holds the new state when Click fires. The pending text is shown
            // before the await, and the result text replaces it afterwards.
            bool on = GpuOverclockSwitch.IsChecked == true;

            StatusText.Text = on ? L_Welvolin.WpfP0.Resources.WpfStrings.GpuOverclockOnPending : L_Welvolin.WpfP0.Resources.WpfStrings.GpuOverclockOffPending;
            bool ok = await ApplyGpuOverclockSettingAsync(on);
            StatusText.Text = ok ? L_Welvolin.WpfP0.Resources.WpfStrings.GpuOverclockPrefix + (on ? L_Welvolin.WpfP0.Resources.WpfStrings.IgpuSavingOnPreview_Content : L_Welvolin.WpfP0.Resources.WpfStrings.OriginalStyleWindow_Content_5) : L_Welvolin.WpfP0.Resources.WpfStrings.GpuOverclockFailed;
        }

        /// <summary>
        /// Runs the same apply path as the switch handler but does not touch StatusText. It returns
        /// false when there is no probe.
        /// </summary>
        internal async Task<bool> WideSetGpuOverclockAsync(bool on)
        {
            if (_backendProbe == null) return false;
            return await ApplyGpuOverclockSettingAsync(on);
        }

        // 若原为均衡模式而写入后模式被改变，就切回均衡。
        private async Task<bool> ApplyGpuOverclockSettingAsync(bool on)
        {
            if (_backendProbe == null) return false;

            // The mode is read before the write because the overclock write can leave the machine
            // in a different mode.
            int modeBefore = _backendProbe.CurrentMode;
            bool apply = await _backendProbe.ApplyGpuOverclockAsync(on, rememberIntent: true);
            // The shared flag becomes apply && on, so a failed attempt to turn overclock on leaves
            // it false.
            WpfBackend.GpuOverclockEnabled = apply && on;
            // Only a successful write that started from mode 1 is checked for a mode change.
            if (apply && modeBefore == 1)
            {
                // The mode is read fresh from the probe. A negative result counts as unknown and
                // causes no switch; any other mode than 1 switches back to 1.
                int nowMode = await _backendProbe.RefreshCurrentModeAsync();
                if (nowMode >= 0 && nowMode != 1)
                    await SwitchModeAsync(1);
            }

            return apply;
        }

        /// <summary>
        /// True only when hardware is present, the dGPU generation is not Gen50, the probe reports
        /// overclock support and the current mode is 1. Any exception along the way yields false.
        /// </summary>
        internal bool WideGpuOverclockVisible
        {
            get
            {
                try
                {
                    return _backendProbe?.Hw != null && WpfBackend.DgpuGeneration != DgpuGenerationKind.Gen50 &&
                           _backendProbe?.GpuOcSupported == true && WideCurrentMode == 1;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Reports on when overclock is actually enabled or only the remembered intent is on, so a
        /// saved intent still shows the switch on.
        /// </summary>
        internal bool WideGpuOverclockEnabled
        {
            get
            {
                try { return WpfBackend.GpuOverclockEnabled || WpfBackend.GpuOverclockIntentOn; }
                catch { return false; }
            }
        }

        internal void ReloadCalibrationUi() => InitScreenColorControls();

        private void InitScreenColorControls()
        {
            var probe = _backendProbe;
            // With no probe and no factory or custom ICC files there is nothing to build, so the
            // existing controls stay as they are.
            if (probe == null && !IccHelper.HasFactoryIccFile() && IccHelper.ListCustomIccFiles().Count == 0)
                return;  // EC 未连接且本机没有官方/自定义校色文件时无法初始化
            // The flag stays raised until the finally block below, so the handlers ignore the
            // items and the selection set here.
            _syncingCalibration = true;
            try
            {
                IccHelper.EnsureFactoryIccBound();
                // The highest supported level comes from the probe, or from the standard files on
                // disk when there is no probe. For example, max 3 gives the items default (Tag 1),
                // sRGB (2) and P3 (3).
                int max = probe?.ColorCalibrationLevel ?? IccHelper.HighestStandardLevel();
                // A missing key counts as level 1, the default item.
                int saved = AppConfig.Exists("calib_mode") ? AppConfig.Get("calib_mode", 1) : 1;

                // 不支持的档直接不渲染
                CalibrationCombo.Items.Clear();
                // The default item with Tag 1 is always present.
                CalibrationCombo.Items.Add(new ComboBoxItem { Content = WpfStrings.OriginalStyleWindow_xaml_Content_4, Tag = 1 });
                if (max >= 2) CalibrationCombo.Items.Add(new ComboBoxItem { Content = "sRGB", Tag = 2 });
                if (max >= 3) CalibrationCombo.Items.Add(new ComboBoxItem { Content = "P3", Tag = 3 });
                if (max >= 4) CalibrationCombo.Items.Add(new ComboBoxItem { Content = "AdobeRGB", Tag = 4 });

                // Remember ICC stored in the "Custom" area of the official folder (filtered out of the standard-calibration enum above)
                List<string> customIccs = IccHelper.ListCustomIccFiles().Where(f => !CalibrationMode.IsStandardIccFile(f)).ToList();
                bool customOn = AppConfig.Is("calib_custom_on");
                // When custom mode is saved but no custom file remains, all custom keys are reset
                // and saved becomes 0. No item has Tag 0, so the selection falls back to index 0.
                if ((saved == 999 || customOn) && customIccs.Count == 0)
                {
                    Logger.WriteError("[calib] 自定义 ICC 已不存在 ⇒ 自动切回默认校色");
                    AppConfig.Set("calib_mode", 0);
                    AppConfig.Set("calib_enabled", 0);
                    AppConfig.Set("calib_custom_on", 0);
                    AppConfig.Remove("calib_custom_icc");
                    AppConfig.Flush();
                    saved = 0;
                }
                // Custom files are listed only while custom calibration is active. Every file gets
                // Tag 999, so several items can share that tag.
                if (customIccs.Count > 0 && (customOn || saved == 999))
                {
                    foreach (string icc in customIccs)
                        CalibrationCombo.Items.Add(new ComboBoxItem { Content = icc, Tag = 999 });
                }

                // The loop picks the first item whose int Tag equals saved. A saved value with no
                // matching item, such as 0 after the reset above or 3 when max is 2, leaves index
                // 0.
                int selected = 0;
                string preferredCustomIcc = AppConfig.GetString("calib_custom_icc", string.Empty) ?? string.Empty;
                for (int i = 0; i < CalibrationCombo.Items.Count; i++)
                {
                    ComboBoxItem item = CalibrationCombo.Items[i] as ComboBoxItem;
                    if (item != null && (int)item.Tag == saved)
                    {
                        if (saved != 999) { selected = i; break; }
                        string content = item.Content?.ToString() ?? string.Empty;
                        if (string.Equals(content, preferredCustomIcc, StringComparison.OrdinalIgnoreCase)) { selected = i; break; }
                        selected = i; // keep last CustomIcc item highlighted even if name differs
                        break;
                    }
                }
                CalibrationCombo.SelectedIndex = selected;
                string dropdownKey = "calib-dropdown";
                Logger.WriteErrorIfChanged(dropdownKey, "[calib] 下拉档位=" + CalibrationCombo.Items.Count + " · 自定义文件=" + customIccs.Count + " · 选中=" + (CalibrationCombo.SelectedItem as ComboBoxItem)?.Content + " · 后端=" + (WpfBackend.MachineGcuConnected ? "GCU" : "EC 本地"));

                // A missing calib_enabled key means calibration is off.
                bool on = AppConfig.Exists("calib_enabled")
                    ? AppConfig.Is("calib_enabled")
                    : false;
                // 本地 ICC 相关 UI 是否开启以本机 AppConfig（上次 UI 动作）为准，探针仅用于布局/档位等。
                if (on && !WpfBackend.MachineGcuConnected && !IccHelper.HasFactoryIccFile() && IccHelper.ListCustomIccFiles().Count == 0)
                {
                    // The switch is forced off when no GCU is connected and no ICC file exists.
                    // The off state is persisted, and the user is told that switching on again
                    // fetches the file, which EnsureCloudIccForModeAsync does.
                    on = false;
                    AppConfig.Set("calib_enabled", 0);
                    AppConfig.Flush();
                    StatusText.Text = WpfStrings.L("未找到官方校色文件，请重新开启校色以从云端获取。", "No factory ICC found; turn calibration on again to fetch it.");
                }
                CalibrationSwitch.IsChecked = on;
                // The combo follows the switch state, while the settings button stays usable
                // either way.
                CalibrationCombo.IsEnabled = on;
                CalibrationSettingsButton.IsEnabled = true;
                // 不支持 OEM 校色且本机无 ICC 文件时禁用开关
                CalibrationSwitch.IsEnabled = SupportsOemCalibration || IccHelper.HasFactoryIccFile() || IccHelper.ListCustomIccFiles().Count > 0;
            }
            finally
            {
                // Resetting in finally keeps the handlers from being stuck ignoring input after an
                // exception.
                _syncingCalibration = false;
            }

            _syncingDisplayEffect = true;
            try
            {
                // The keys array supplies the Tags that are stored in display_effect_mode, and
                // names[i] labels keys[i], so both arrays must stay in the same order.
                DisplayEffectCombo.Items.Clear();
                // 显示效果选项（key,name）
                string[] keys = { "VibrantMode", "InternetMode", "VideoMode", "LowBlueMode", "CinemaMode", "PhotoMode" };
                string[] names = { WpfStrings.DisplayVibrant, WpfStrings.DisplayInternet, WpfStrings.DisplayVideo, WpfStrings.DisplayLowBlue, WpfStrings.DisplayCinema, WpfStrings.DisplayPhoto };
                for (int i = 0; i < keys.Length; i++)
                    DisplayEffectCombo.Items.Add(new ComboBoxItem { Content = names[i], Tag = keys[i] });

                // The saved key is matched case-insensitively. An empty or unknown value selects
                // index 0, VibrantMode.
                string saved = AppConfig.GetString("display_effect_mode", string.Empty) ?? string.Empty;
                int selected = 0;
                for (int i = 0; i < DisplayEffectCombo.Items.Count; i++)
                {
                    ComboBoxItem item = DisplayEffectCombo.Items[i] as ComboBoxItem;
                    if (item != null && string.Equals(item.Tag as string, saved, StringComparison.OrdinalIgnoreCase))
                    {
                        selected = i;
                        break;
                    }
                }
                DisplayEffectCombo.SelectedIndex = selected;

                // The on state of the display effect enables the combo and the edit button.
                bool on = AppConfig.Is("display_effect");
                DisplayEffectSwitch.IsChecked = on;
                DisplayEffectCombo.IsEnabled = on;
                DisplayEffectEditButton.IsEnabled = on;
            }
            finally
            {
                _syncingDisplayEffect = false;
            }
            // The MiniLED switch is refreshed after both sections, including when the calibration
            // section ran with no probe.
            RefreshMiniledSwitch();
        }

        private int SelectedCalibrationMode()
        {
            ComboBoxItem item = CalibrationCombo.SelectedItem as ComboBoxItem;
            // Falls back to 1, the default level, when nothing is selected or the Tag is not an
            // int.
            return item != null && item.Tag is int ? (int)item.Tag : 1;
        }

        private string SelectedDisplayEffectMode()
        {
            ComboBoxItem item = DisplayEffectCombo.SelectedItem as ComboBoxItem;
            // Returns an empty string when nothing is selected or the Tag is not a string.
            return item != null ? (item.Tag as string ?? string.Empty) : string.Empty;
        }

        // 从云端下载当前校色包落地到官方 ICC 目录。
        private async Task<bool> EnsureCloudIccForModeAsync(int mode)
        {
            // Custom mode (999) and GCU-connected machines never download, and report success.
            if (mode == 999 || WpfBackend.MachineGcuConnected) return true;
            // No fetch is needed when a factory file exists and the mode is the default or its
            // standard file is present. For example, mode 3 with a factory file but no P3 file
            // still fetches.
            if (IccHelper.HasFactoryIccFile() &&
                (mode <= 1 || IccHelper.FindStandardIcc(mode) != null))
                return true;
            StatusText.Text = WpfStrings.L("正在从云端获取官方校色文件…", "Fetching factory ICC from cloud…");
            // The download is cancelled after 20 seconds.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                CloudIccFetcher.Result fetched = await CloudIccFetcher
                    .FetchAsync(cts.Token)
                    .ConfigureAwait(true);
                if (!fetched.Ok || string.IsNullOrWhiteSpace(fetched.FileName))
                {
                    StatusText.Text = string.IsNullOrWhiteSpace(fetched.Detail) ? WpfStrings.DisplayIccMissing : fetched.Detail;
                    return false;
                }
                // A successful result still counts as failure unless the named file now exists in
                // the official ICC folder.
                string landed = Path.Combine(IccHelper.OfficialIccDir, fetched.FileName);
                if (!File.Exists(landed))
                {
                    StatusText.Text = "云端返回 ICC，但文件未落地：" + fetched.FileName;
                    return false;
                }
                AppConfig.Set("calib_factory_icc", fetched.FileName);
                // All fetched file names are joined with '|', falling back to the single FileName
                // when no list is given.
                AppConfig.Set("calib_factory_files", string.Join("|", fetched.FileNames ?? new[] { fetched.FileName }));
                AppConfig.Set("calib_icc_origin", "cloud");
                AppConfig.Set("calib_custom_on", 0);
                AppConfig.Flush();
                // The files are rebound before the mode check, so FindStandardIcc sees the newly
                // landed package.
                IccHelper.EnsureFactoryIccBound();
                if (mode > 1 && IccHelper.FindStandardIcc(mode) == null)
                {
                    StatusText.Text = "云端校色包不包含当前档位对应的 ICC 文件。";
                    return false;
                }
                return true;
            }
        }

        internal async Task<bool> SetLocalCalibrationEnabledAsync(bool enabled)
        {
            // Setting IsChecked in code does not raise Click, so only the local apply path runs.
            CalibrationSwitch.IsChecked = enabled;
            return await ApplyLocalCalibrationAsync();
        }

        private async Task<bool> ApplyLocalCalibrationAsync()
        {
            // A call made while another is running returns false at once, for example a combo
            // change during an apply.
            if (_localCalibrationBusy) return false;
            _localCalibrationBusy = true;

            bool on = CalibrationSwitch.IsChecked == true;
            int mode = SelectedCalibrationMode();
            CalibrationSwitch.IsEnabled = false;
            bool ok;
            try
            {
                if (!on)
                {
                    // Both the clear and the apply run on the thread pool, and the continuation
                    // comes back to the UI thread for the control updates.
                    await Task.Run(() => IccHelper.ClearAllIcc());
                    ok = true;
                }
                else
                    ok = await Task.Run(() => CalibrationMode.ApplyLocal(mode));

                if (ok)
                {
                    AppConfig.Set("calib_mode", mode);
                    AppConfig.Set("calib_enabled", on ? 1 : 0);
                    // Any non-custom mode drops the custom flag and the stored custom file name.
                    if (mode != 999)
                    {
                        AppConfig.Set("calib_custom_on", 0);
                        AppConfig.Remove("calib_custom_icc");
                    }
                    AppConfig.Flush();
                    StatusText.Text = on ? WpfStrings.DisplayCalibrationOn : WpfStrings.DisplayCalibrationOff;
                }
                else
                {
                    // On failure the switch reverts to its previous state, with the flag raised so
                    // the handlers skip the change.
                    _syncingCalibration = true;
                    CalibrationSwitch.IsChecked = !on;
                    _syncingCalibration = false;
                    StatusText.Text = mode == 999 ? WpfStrings.DisplayIccMissing : WpfStrings.DisplayCalibrationFailed;
                }
            }
            catch (Exception ex)
            {
                ok = false;
                StatusText.Text = WpfStrings.DisplayCalibrationFailed + " " + ex.GetType().Name;
            }
            finally
            {
                _localCalibrationBusy = false;
                // The combo is enabled from the switch's final state, which may have been reverted
                // above.
                CalibrationCombo.IsEnabled = CalibrationSwitch.IsChecked == true;
                CalibrationSettingsButton.IsEnabled = true;
                CalibrationSwitch.IsEnabled = true;
            }

            return ok;
        }

        private async void CalibrationSwitch_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingCalibration) return;
            // Without a probe the whole change goes through the local apply path.
            if (_backendProbe == null)
            {
                await ApplyLocalCalibrationAsync();
                return;
            }

            bool on = CalibrationSwitch.IsChecked == true;
            int mode = SelectedCalibrationMode();
            CalibrationSwitch.IsEnabled = false;

            // Turning on first makes sure the ICC file for the mode is on disk; if it is not, the
            // switch is put back off and nothing is applied.
            if (on && !await EnsureCloudIccForModeAsync(mode))
            {
                _syncingCalibration = true;
                CalibrationSwitch.IsChecked = false;
                _syncingCalibration = false;
                CalibrationSwitch.IsEnabled = true;
                return;
            }

            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_58;
            // The EC-local path is used whenever EC mode is active or no GCU is connected.
            bool ecLocalPath = WpfBackend.EcModeActive || !WpfBackend.MachineGcuConnected;
            // The GCU path excludes custom mode and needs the probe's Service.
            bool gcuCalibrationPath = !ecLocalPath && mode != 999 && WpfBackend.MachineGcuConnected && _backendProbe.Service != null;
            // The snapshot is taken before the change, only when turning on through GCU, and it is
            // applied after success below.
            GcuIccProfileAssociator.Snapshot gcuIccSnapshot = on && gcuCalibrationPath
                ? await GcuIccProfileAssociator.CaptureAsync("ui-calib-on").ConfigureAwait(true)
                : null;

            // Branches in order: local off; local on with a standard mode; custom on; off with
            // custom saved; otherwise the probe sets the level, 0 when off.
            bool ok;
            if (!on && (WpfBackend.EcModeActive || !WpfBackend.MachineGcuConnected))
            {
                // 非 GCU 关校色：清掉已应用的 ICC
                await Task.Run(() => IccHelper.ClearAllIcc());
                ok = true;
            }
            else if (on && mode != 999 && (WpfBackend.EcModeActive || !WpfBackend.MachineGcuConnected))
            {
                // EC 直控本地 ICC：官方 ICC 已缓存到本机时直接应用。
                string standard = mode > 1
                    ? (IccHelper.FindStandardIcc(mode) ?? string.Empty)
                    : IccHelper.ResolveDefaultIccFile();
                string selectedPath = string.IsNullOrWhiteSpace(standard) ? string.Empty : Path.Combine(IccHelper.OfficialIccDir, standard);
                if (!string.IsNullOrWhiteSpace(selectedPath) && File.Exists(selectedPath))
                {
                    ok = await Task.Run(() => IccHelper.ApplyIcc(selectedPath));
                }
                else
                {
                    // For the default level with no file, all ICC is cleared and this counts as
                    // success, while a missing standard file fails. For example, mode 3 with no P3
                    // file fails.
                    if (mode <= 1)
                    {
                        await Task.Run(() => IccHelper.ClearAllIcc());
                        ok = true;
                    }
                    else
                    {
                        ok = false;
                    }
                }
            }
            else if (on && mode == 999)
            {
                // The custom flag is set before the attempt, and the file is looked up in the
                // custom folder by its stored name.
                AppConfig.Set("calib_custom_on", 1);
                string custom = AppConfig.GetString("calib_custom_icc", string.Empty) ?? string.Empty;
                string iccPath = string.IsNullOrWhiteSpace(custom) ? string.Empty : Path.Combine(IccHelper.CustomIccDir, custom);
                if (!string.IsNullOrWhiteSpace(iccPath) && File.Exists(iccPath))
                {
                    ok = await Task.Run(() => IccHelper.ApplyIcc(iccPath));
                }
                else
                {
                    // A missing custom file falls back to level 0 through the probe. On success
                    // the keys then end up as calib_mode 0 with calib_enabled 1.
                    mode = 0;
                    AppConfig.Set("calib_mode", 0);
                    AppConfig.Set("calib_custom_on", 0);
                    AppConfig.Remove("calib_custom_icc");
                    AppConfig.Flush();
                    ok = await _backendProbe.SetColorCalibrationAsync(0);
                }
            }
            else if (!on && AppConfig.Get("calib_mode", -1) == 999)
            {
                // Reached only on the GCU path, so a saved custom profile is cleared locally
                // instead of through the probe.
                await Task.Run(() => IccHelper.ClearAllIcc());
                ok = true;
            }
            else
            {
                // When off, the probe is sent 0 and the chosen mode is kept for the config write.
                ok = await _backendProbe.SetColorCalibrationAsync(on ? mode : 0);
            }
            if (ok)
            {
                if (on && gcuCalibrationPath && gcuIccSnapshot != null)
                    GcuIccProfileAssociator.ApplyAfterCalibrationOnDetached(gcuIccSnapshot, "ui-calib-on");
                // The same persistence as the local apply. Custom keys are kept only for mode 999.
                AppConfig.Set("calib_mode", mode);
                AppConfig.Set("calib_enabled", on ? 1 : 0);
                if (mode != 999)
                {
                    AppConfig.Set("calib_custom_on", 0);
                    AppConfig.Remove("calib_custom_icc");
                }
                AppConfig.Flush();
                StatusText.Text = on ? WpfStrings.DisplayCalibrationOn : WpfStrings.DisplayCalibrationOff;
            }
            else
            {
                // The switch reverts to its previous state, and the status names a missing ICC for
                // custom mode.
                _syncingCalibration = true;
                CalibrationSwitch.IsChecked = !on;
                _syncingCalibration = false;
                StatusText.Text = mode == 999 ? WpfStrings.DisplayIccMissing : WpfStrings.DisplayCalibrationFailed;
            }

            // The controls are re-enabled from the switch's final state, which may have been
            // reverted above.
            CalibrationCombo.IsEnabled = CalibrationSwitch.IsChecked == true;
            CalibrationSettingsButton.IsEnabled = true;
            CalibrationSwitch.IsEnabled = true;
        }

        private async void CalibrationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only user changes made while calibration is on apply. These go through the local
            // path even when a probe exists, and without the cloud fetch.
            if (_syncingCalibration || CalibrationSwitch.IsChecked != true) return;
            await ApplyLocalCalibrationAsync();
        }

        private void CalibrationSettings_Click(object sender, RoutedEventArgs e)
        {
            CalibrationSettingsWindow settings = new CalibrationSettingsWindow
            {
                Owner = this
            };
            // ShowDialog blocks until the dialog closes. The controls are then rebuilt, so config
            // or file changes made in the dialog appear.
            settings.ShowDialog();
            InitScreenColorControls();
        }
    }
}
