/*
 * Keeps the main window's home and screen controls in step with the backend, and handles the
 * clicks that change display effects, the GPU overclock and the charge gate. RefreshHomeExtras is
 * the main refresh pass: it reads state from _owner and _probe into the performance, GPU, battery,
 * charge-limit and display controls, and calls RefreshScreenControls for the calibration, feature
 * and effect options. Several steps skip controls the user is dragging or typing in, so a refresh
 * does not fight the user. Screen-effect writes go to _probe.Service when the hardware lists the
 * mode as a vendor profile, and otherwise to WpfBackend's local colour profile.
 * UpdateScreenBackendGating changes which controls are enabled only when the connection state
 * changes, and remembers that state in _screenBackendConnected.
 */
using L_Welvolin.WpfP0.Resources;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using L_Welvolin.WpfP0.Pages;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.Contracts;
using CalleVel.Contracts.Services;
using CalleVel.Display;

namespace L_Welvolin.WpfP0
{
    public partial class MainWindow
    {
        /// <summary>
        /// Turns the editor's values into a DisplayEffectProfile named after _currentEffectMode,
        /// scaling some of them on the way. Colour temperature is multiplied by 100, saturation and
        /// contrast by 0.1, and gamma by 0.01. For example, an editor colortemp of 65 becomes 6500
        /// and a gamma of 220 becomes 2.2.
        /// </summary>
        private async Task CommitEffectProfileAsync()
        {
            // Nothing is applied without a service or a mode name, and that includes the local
            // branch below, which never calls the service.
            if (_probe?.Service == null || string.IsNullOrWhiteSpace(_currentEffectMode)) return;

            var profile = new DisplayEffectProfile
            {
                Name = _currentEffectMode,
                Brightness = EffectValue("brightness"),
                ColorTemp = EffectValue("colortemp") * 100,
                ColorR = EffectValue("r"),
                ColorG = EffectValue("g"),
                ColorB = EffectValue("b"),
                VibrantValue = EffectValue("saturation") * 0.1f,
                Constrast = EffectValue("contrast") * 0.1f,
                Gamma = EffectValue("gamma") * 0.01f
            };

            // Modes that are keys in Hw.DisplayEffectProfiles are vendor profiles, so the service
            // applies them. Any other mode, or any mode while Hw is null, is written as a local
            // colour profile with the same nine values.
            if (_probe.Hw is not null && _probe.Hw.DisplayEffectProfiles.ContainsKey(_currentEffectMode))
                await _probe.Service.ApplyDisplayEffectProfile(profile);
            else
                WpfBackend.ApplyLocalColorProfile(profile.Name, profile.Brightness, profile.ColorTemp,
                    profile.ColorR, profile.ColorG, profile.ColorB,
                    profile.VibrantValue, profile.Constrast, profile.Gamma);
        }
        /// <summary>
        /// Restores the current effect mode's defaults. Vendor profiles are reset through the
        /// service, and built-in or user modes are reset through WpfBackend.
        /// </summary>
        private async void ScreenEffectReset_Click(object sender, RoutedEventArgs e)
        {
            // When offline, a reset is refused with a status message rather than silently falling
            // through to the local branch.
            if (!IsWideBackendConnected)
            {
                StatusText!.Text = WpfStrings.StatusEffectResetNeedsBackend;
                return;
            }
            if (string.IsNullOrWhiteSpace(_currentEffectMode)) return;

            // 厂家配色交给后端恢复默认参数；本工具内置/用户配色没有厂家 ID，
            // 这里改写这个工具自己的配色。
            if (_probe?.Hw is not null && _probe.Hw.DisplayEffectProfiles.ContainsKey(_currentEffectMode)
                && _probe.Service is not null)
            {
                // Status is requested only after the reset reports success. The 500 ms wait comes
                // before BuildEffectEditor, so that fresh status has time to arrive before the
                // editor is rebuilt.
                if (await _probe.Service.ResetDisplayEffectProfile(_currentEffectMode))
                {
                    await _probe.Service.RequestDisplayEffectStatus();
                    await Task.Delay(500);
                }
            }
            else
            {
                WpfBackend.ApplyLocalColorEffect(_currentEffectMode);
            }
            // This runs on every path that gets this far, including a failed vendor reset, so the
            // editor always shows whatever values are current.
            BuildEffectEditor();
        }
        /// <summary>按当前状态刷新 tab 3 的可点击项（显示特性 + 校色方案 + 屏幕效果）。</summary>
        private void RefreshScreenControls()
        {
            // This bails out while the window is not fully built or has no owner, so it is safe to
            // call during startup.
            if (_owner is null || ScreenCalibrationToggle is null || ScreenEffectToggle is null) return;

            var (calibrationOn, options, selected) = _owner.WideCalibration();

            ScreenCalibrationToggle.IsChecked = calibrationOn;
            var signature = string.Join("\u0001", options.Select(option => option.Item1));
            if (_calibrationOptionButtons.Count != options.Length ||
                signature != _calibrationOptionSignature)
                BuildCalibrationOptions();
            // A selected index outside the button range, such as -1, leaves every option
            // unchecked.
            for (var index = 0; index < _calibrationOptionButtons.Count; index++)
                _calibrationOptionButtons[index].IsChecked = index == selected;

            // Each feature button has its own read delegate. A delegate that throws leaves that
            // button's previous state and does not stop the loop.
            foreach (var (button, read, _) in _screenFeatures)
            {
                try { button.IsChecked = read(); } catch { }
            }

            var (effectOn, effectOptions, effectSelected) = _owner.WideDisplayEffect();

            ScreenEffectToggle.IsChecked = effectOn;
            // Effect buttons are rebuilt only when the count changes. Renamed options with the
            // same count keep their existing buttons.
            if (_effectOptionButtons.Count != effectOptions.Length) BuildEffectOptions();
            for (var index = 0; index < _effectOptionButtons.Count; index++)
                _effectOptionButtons[index].IsChecked = index == effectSelected;
        }
        /// <summary>
        /// Either connection counts: the probe's own session or the owner's current backend.
        /// </summary>
        private bool IsWideBackendConnected
            => _probe?.Connected == true || _owner?.CurrentBackend?.Connected == true;

        /// <summary>
        /// 屏幕校色/屏幕效果/显示特性依赖后端；离线时禁用它们（有 ICC 文件时校色仍可用）。
        /// 只在连接状态变化时改动，避免定时刷新反复改可用性。
        /// </summary>
        private void UpdateScreenBackendGating()
        {
            if (ScreenEffectEditButton is null || ScreenEffectToggle is null || ScreenCalibrationToggle is null)
                return;

            var connected = IsWideBackendConnected;
            // Later calls only change enabled state and tooltips on a transition, so a periodic
            // refresh does not keep resetting them.
            if (_screenBackendConnected == connected) return;
            _screenBackendConnected = connected;

            try
            {
                // A null tip clears the tooltips once the backend is connected.
                var tip = connected ? null
                    : WpfStrings.L("后端未连接：需要 GCU/厂商服务在线后才可编辑",
                                   "Backend not connected: GCU/vendor service must be online to edit");
                ScreenEffectEditButton.IsEnabled = connected;
                ScreenEffectEditButton.ToolTip = tip;
                ScreenEffectToggle.IsEnabled = connected;
                ScreenEffectToggle.ToolTip = tip;
                ScreenEffectOptionsPanel.IsEnabled = connected;

                // 用户自己的 ICC 文件仍可手动加载，所以文件存在也要允许点击。
                var iccReady = IccHelper.HasFactoryIccFile() || IccHelper.ListCustomIccFiles().Count > 0;
                // With no backend, calibration stays usable if a factory ICC file or at least one
                // custom ICC file exists.
                var calibrationUsable = connected || iccReady;
                ScreenCalibrationToggle.IsEnabled = calibrationUsable;
                ScreenCalibrationToggle.ToolTip = calibrationUsable ? null : tip;
                ScreenCalibrationOptionsPanel.IsEnabled = calibrationUsable;
                ScreenFeaturesPanel.IsEnabled = connected;
                if (ScreenCalibrationSettingsButton is not null)
                    ScreenCalibrationSettingsButton.ToolTip = connected ? null
                        : WpfStrings.L("后端未连接：校色开关/档位需连接后生效；本地 ICC 设置仍可用",
                                       "Backend not connected: calibration switch/profile need a connection; local ICC settings still work");
                // The editor is collapsed when the backend goes offline. Nothing here shows it
                // again on reconnect.
                if (!connected && ScreenEffectEditorPanel is not null)
                    ScreenEffectEditorPanel.Visibility = Visibility.Collapsed;
            }
            catch { /* 启动早期控件还没挂载 */ }

            // The message is logged under a fixed key, and the branch reflects the new connection
            // state.
            Logger.WriteLineIfChanged("wide-screen-backend-gate", connected
                ? "[wide-screen] 后端已连接 ⇒ 启用屏幕效果编辑/校色开关/档位/显示特性 ✅"
                : "[wide-screen] 后端未连接 ⇒ 禁用屏幕效果编辑/校色开关/档位/显示特性（本地 ICC 设置保留）✅");
        }

        // ---------- 续航：充电上限 ----------

        /// <summary>实验选项关闭时不留一条空白的滑块/门控行。</summary>
        private void UpdateChargeSliderVisibility()
        {
            // Each of the three rows needs both itself and the experiment checkbox to exist. It is
            // visible only while the checkbox is checked.
            if (_chargeSlider is not null && _chargeExperiment is not null)
                _chargeSlider.Visibility = _chargeExperiment.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            if (_chargeSliderText is not null && _chargeExperiment is not null)
                _chargeSliderText.Visibility = _chargeExperiment.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            if (_chargeGatePin is not null && _chargeExperiment is not null)
                _chargeGatePin.Visibility = _chargeExperiment.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 门控钉住开关：打开后写完不再还原门控（0x7C3 保持 4）；
        /// 关闭后门控改回临时模式，并立刻还原原值。
        /// </summary>
        private CheckBox CreateChargeGatePinRow(bool sliderOn)
        {
            // The initial visibility follows sliderOn, and the checked state comes from
            // WpfBackend.ChargeGateEnabled.
            var box = new CheckBox
            {
                Content = WpfStrings.L("钉住充电门控（实验）", "Pin charge gate (experimental)"),
                Style = (Style)FindResource("HeaderSwitch"),
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = sliderOn ? Visibility.Visible : Visibility.Collapsed
            };
            // If reading the current gate setting throws, the switch shows off.
            try { box.IsChecked = WpfBackend.ChargeGateEnabled; } catch { box.IsChecked = false; }
            box.Click += (_, _) =>
            {
                var on = box.IsChecked == true;
                // The choice is stored as 1 or 0 under the backend's config key and flushed right
                // away, so it lasts even if the app exits.
                AppConfig.Set(WpfBackend.ChargeGateConfigKey, on ? 1 : 0);
                AppConfig.Flush();
                Logger.WriteError(on
                    ? "[charge-gate] 宽屏开关打开：写完不再还原门控（0x7C3 保持 4）"
                    : "[charge-gate] 宽屏开关关闭：门控改回临时模式，并立刻还原原值");
                // 关上时马上还原一次。
                if (!on) WpfBackend.ChargeGateReleaseNow();
            };
            // The box is kept in _chargeGatePin so UpdateChargeSliderVisibility can show or hide
            // it along with the slider.
            _chargeGatePin = box;
            return box;
        }
        /// <summary>
        /// The toggle's new state is sent to the owner. If the write fails, the toggle's checked
        /// state is reversed back.
        /// </summary>
        private async void HomeGpuOcToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_owner is null) return;
            var requested = HomeGpuOcToggle!.IsChecked == true;
            // Disabling the toggle during the await stops a second click from starting another
            // write. The finally block turns it back on on every path, including the failure
            // return.
            HomeGpuOcToggle.IsEnabled = false;
            try
            {
                if (!await _owner.WideSetGpuOverclockAsync(requested))
                {
                    // 写失败：把开关回滚到原来的状态。
                    HomeGpuOcToggle.IsChecked = !requested;
                    StatusText!.Text = WpfStrings.GpuOverclockFailed;
                    return;
                }
                // The suffix depends on whether overclocking was just turned on or off.
                StatusText!.Text = WpfStrings.GpuOverclockPrefix +
                    (requested ? WpfStrings.IgpuSavingOnPreview_Content : WpfStrings.OriginalStyleWindow_Content_5);
            }
            finally { HomeGpuOcToggle.IsEnabled = true; }
        }
        /// <summary>刷新首页追加控件</summary>
        private void RefreshHomeExtras()
        {
            // With no owner, nothing here is refreshed.
            if (_owner is null) return;
            if (_batteryModePanel is not null)
                _batteryModePanel.Visibility = _owner.WideBatteryModeVisible
                    ? Visibility.Visible : Visibility.Collapsed;
            using (UiTrace.Phase("home-caps")) ApplyHomeCapabilities();

            // 卡片与控件的可见性由能力标志决定。
            var supportsMiniled = _owner.SupportsMiniled;
            var supportsOverdrive = _owner.SupportsLcdOverdrive;
            // 分区控光行：任一开关可用就显示整行，否则整行隐藏。
            if (_displayToggleRow is not null)
                _displayToggleRow.Visibility = supportsMiniled || supportsOverdrive
                    ? Visibility.Visible : Visibility.Collapsed;
            Logger.WriteErrorIfChanged("display-toggle-row", "[display] 分区控光可用=" +
                                       (supportsMiniled ? "是" : "否") + " · Overdrive 可用=" +
                                       (supportsOverdrive ? "是" : "否") + " ⇒ 显示卡片开关行=" +
                                       (supportsMiniled || supportsOverdrive ? "显示" : "整行隐藏（标签/开关/提示都不显示）"));
            Logger.WriteErrorIfChanged("settings-control-mode", "[settings] 控制模式卡片=" +
                                       (_owner.IsTongfangFamilyForSettings ? "显示" : "隐藏") + " · 依据=" + _owner.ControlModeCardReason);
            if (_miniledLabel is not null) _miniledLabel.Visibility = supportsMiniled ? Visibility.Visible : Visibility.Collapsed;
            if (_miniledSwitch is not null)
            {
                _miniledSwitch.Visibility = supportsMiniled ? Visibility.Visible : Visibility.Collapsed;
                _miniledSwitch.IsChecked = _owner.MiniledOn;
                _miniledSwitch.IsEnabled = supportsMiniled;
            }
            if (_overdriveLabel is not null)
            {
                _overdriveLabel.Visibility = supportsOverdrive ? Visibility.Visible : Visibility.Collapsed;
                // When the miniled switch is visible, the overdrive label gets a 22-unit left
                // margin to space it from that switch. When the overdrive label stands alone, it
                // starts flush.
                _overdriveLabel.Margin = supportsMiniled ? new Thickness(22, 0, 10, 0) : new Thickness(0, 0, 10, 0);
            }
            if (_overdriveSwitch is not null)
            {
                _overdriveSwitch.Visibility = supportsOverdrive ? Visibility.Visible : Visibility.Collapsed;
                _overdriveSwitch.IsChecked = _owner.LcdOverdrive;
                _overdriveSwitch.IsEnabled = supportsOverdrive;
            }
            // Switch tiles are built only once, while the grid is empty. Later passes just refresh
            // them.
            if (MoreSwitchGrid is not null && MoreSwitchGrid.Children.Count == 0)
                BuildMoreSwitchTiles();
            PerfCurrentText!.Text = _owner.WidePerformanceText;
            GpuCurrentText!.Text = _owner.WideGpuModeText;
            HomeGpuOcToggle!.Visibility = _owner.WideGpuOverclockVisible
                ? Visibility.Visible : Visibility.Collapsed;
            HomeGpuOcToggle.IsChecked = _owner.WideGpuOverclockEnabled;
            var silentTurboVisible = _owner.WideSilentTurboVisible;
            HomePerf狂暴!.Visibility = _owner.WideTurboModeVisible ? Visibility.Visible : Visibility.Collapsed;
            EnsureWideSilentTurboButton(silentTurboVisible);
            // ItemWidth is reset to NaN, the automatic width, after the turbo buttons may have
            // been added or removed.
            if (_homeView is not null) _homeView.HomePerfButtonsPanel.ItemWidth = double.NaN;
            EnsureWideExtremeButton(_owner.WideExtremeModeVisible);
            HomePerf狂暴.Content = silentTurboVisible
                ? WpfStrings.TurboHighEnergy : WpfStrings.ModeTurbo;
            // 有待执行模式写入时跳过性能 toggle 的勾选刷新，避免状态往返闪烁
            if (!_owner.WideModeSwitchPending)
            {
                // Mode codes map to buttons as follows: 2 is HomePerf静音, 0 is HomePerf平衡, 5 is
                // HomePerf极致, and 3 or 4 is HomePerf自定义. Mode 1 checks HomePerf静音狂暴 when silent
                // turbo is active and HomePerf狂暴 when it is not. Any other code checks none of
                // them.
                var mode = _owner.WideCurrentMode;
                var silentTurboActive = _owner.WideSilentTurboActive;
                HomePerf静音!.IsChecked = mode == 2;
                HomePerf平衡!.IsChecked = mode == 0;
                if (HomePerf静音狂暴 is not null) HomePerf静音狂暴.IsChecked = mode == 1 && silentTurboActive;
                HomePerf狂暴.IsChecked = mode == 1 && !silentTurboActive;
                if (HomePerf极致 is not null) HomePerf极致.IsChecked = mode == 5;
                HomePerf自定义!.IsChecked = mode is 3 or 4;
            }

            // GPU 显卡模式：用会话级读到的 -1/0/1/2，而不是拿文字反推
            var gpuModeIndex = _probe?.CurrentGpuMode ?? -1;
            // A GPU mode waiting on a restart takes priority for display. If the current mode is 1
            // and the pending target is 2, HomeGpu独显 is checked.
            var pendingGpuTarget = _probe?.PendingGpuTarget ?? -1;
            if (_probe?.HasPendingGpuRestart == true && pendingGpuTarget >= 0)
                gpuModeIndex = pendingGpuTarget;
            // The index maps 0, 1 and 2 to HomeGpu集显, HomeGpu混合 and HomeGpu独显. When no index is
            // known (-1), the mode text is matched against both string forms of each mode. That
            // fallback can check several buttons or none.
            if (gpuModeIndex >= 0)
            {
                HomeGpu混合!.IsChecked = gpuModeIndex == 1;
                HomeGpu独显!.IsChecked = gpuModeIndex == 2;
                HomeGpu集显!.IsChecked = gpuModeIndex == 0;
            }
            else
            {
                var gpuModeText = _owner.WideGpuModeText;
                HomeGpu混合!.IsChecked = gpuModeText.Contains(WpfStrings.GpuModeHybrid) || gpuModeText.Contains(WpfStrings.GpuHybrid);
                HomeGpu独显!.IsChecked = gpuModeText.Contains(WpfStrings.GpuModeDedicated) || gpuModeText.Contains(WpfStrings.GpuDedicated);
                HomeGpu集显!.IsChecked = gpuModeText.Contains(WpfStrings.GpuModeIntegrated) || gpuModeText.Contains(WpfStrings.GpuIntegrated);
            }
            using (UiTrace.Phase("home-quick-tiles")) RefreshQuickTiles();
            using (UiTrace.Phase("home-switch-tiles")) RefreshMoreSwitchTiles();

            // Only the battery text and mode index are used from this call. The charge-limit text
            // below comes from a second WideBattery call.
            var (battery, batMode, _) = UiTrace.Measure("home-battery", () => _owner.WideBattery());
            if (_batteryInfoText is not null)
                _batteryInfoText.Text = battery;
            // Battery mode buttons are checked by position. An index outside the list checks none
            // of them.
            for (var index = 0; index < _batteryModeButtons.Count; index++)
                _batteryModeButtons[index].IsChecked = index == batMode;

            if (_chargeLimitText is not null)
            {
                // The charge-limit line is hidden when it is blank or repeats _chargeStatus's
                // text. _chargeStatus still holds its value from the previous pass at this point,
                // because it is updated further down.
                var limitText = _owner.WideBattery().Item3;
                _chargeLimitText.Text = limitText;
                // 为空或与充电状态文字相同时不单开一行重复显示
                _chargeLimitText.Visibility =
                    string.IsNullOrWhiteSpace(limitText) ||
                    string.Equals(limitText, _chargeStatus?.Text, StringComparison.Ordinal)
                        ? Visibility.Collapsed : Visibility.Visible;
            }

            // 显示卡片
            var (displayText, refreshHz, displayTemp, autoRefresh, brightness) =
                UiTrace.Measure("home-display", () => _owner.WideDisplay());
            // The brightness slider is updated only when the user is not dragging it and it
            // differs by more than 1. For example, a slider at 50 and a device at 51 are left
            // alone.
            DisplayInfoText!.Text = displayText;
            if (_displayBrightnessText is not null)
                _displayBrightnessText.Text = brightness + "%";
            // 用户拖动滑块时别去抢它；否则跟随设备真实亮度
            if (_displayBrightness is not null && !_displayBrightness.IsMouseCaptureWithin
                && Math.Abs(_displayBrightness.Value - brightness) > 1)
                _displayBrightness.Value = brightness;
            // The refresh-rate buttons are rebuilt only when the comma-joined list of rates
            // changes. Otherwise each button is checked when it is within 2 Hz of the current
            // rate, so a reported 59 Hz checks the 60 Hz button.
            var refreshRates = UiTrace.Measure("home-refresh-rates", () => _owner.WideRefreshRates());
            var refreshRatesSignature = string.Join(",", refreshRates);
            if (refreshRatesSignature != _refreshRatesSignature)
                BuildRefreshRateButtons(refreshRates, refreshHz);
            else
                foreach (var (button, hz) in _displayRefreshButtons)
                    button.IsChecked = Math.Abs(hz - refreshHz) <= 2;
            if (_autoRefresh is not null)
                _autoRefresh.IsChecked = autoRefresh;

            using (UiTrace.Phase("home-liquid")) RefreshLiquidCooling();

            // 系统 tab 的屏幕效果/屏幕校色可点击项（显示特性 + 校色方案 + 屏幕效果）
            using (UiTrace.Phase("home-screen")) RefreshScreenControls();

            // 充电上限开关
            var (lsEnabled, lsLow, lsHigh, lsStatus, lsExperiment) =
                UiTrace.Measure("home-charge-limit", () => _owner.WideChargeLimit());
            // The charge-limit values come from the tuple read just above. The low and high text
            // boxes are skipped while either has keyboard focus, so typing in progress is not
            // overwritten.
            if (_chargeLimitSwitch is not null)
                _chargeLimitSwitch.IsChecked = lsEnabled;
            // 用户正在输入时别去覆盖文本框（避免删掉键入中的内容）
            if (_chargeLow is not null && !_chargeLow.IsKeyboardFocusWithin)
                _chargeLow.Text = lsLow;
            if (_chargeHigh is not null && !_chargeHigh.IsKeyboardFocusWithin)
                _chargeHigh.Text = lsHigh;
            if (_chargeStatus is not null)
                _chargeStatus.Text = lsStatus;

            // 充电上限实验选项
            if (_chargeExperiment is not null)
                _chargeExperiment.IsChecked = lsExperiment;
            // 充电上限滑块：拖动中不覆盖
            var (showSlider, sliderPercent) = _owner.WideBatteryLimitSlider();
            // This pass takes slider visibility from the owner's showSlider.
            // UpdateChargeSliderVisibility instead uses the experiment checkbox.
            if (_chargeSlider is not null)
            {
                _chargeSlider.Visibility = showSlider ? Visibility.Visible : Visibility.Collapsed;
                if (_chargeSliderText is not null)
                {
                    _chargeSliderText.Visibility = showSlider ? Visibility.Visible : Visibility.Collapsed;
                    _chargeSliderText.Text = sliderPercent + "%";
                }
                // The slider is skipped while it is being dragged or when it is within 1 of the
                // value. _syncingChargeSlider is raised only around the programmatic assignment,
                // so that change can be told apart from one made by the user.
                if (!_chargeSlider.IsMouseCaptureWithin && Math.Abs(_chargeSlider.Value - sliderPercent) > 1)
                {
                    _syncingChargeSlider = true;
                    _chargeSlider.Value = sliderPercent;
                    _syncingChargeSlider = false;
                }
            }
        }

        /// <summary>
        /// 任一自定义调节项（PL1/PL2/PL4/TCC/GPU TGP/动态加速/CPU 调优/风扇设置）可用即为 true。
        /// </summary>
        private static bool HasAnyCustomRange()
        {
            // Returns true as soon as any one of the six adjustability flags is set, or either
            // PerfTuning capability (CpuPerformanceTuning or FanSettings) is supported.
            return WpfBackend.Pl1Adjustable || WpfBackend.Pl2Adjustable || WpfBackend.Pl4Adjustable ||
                WpfBackend.TccAdjustable || WpfBackend.GpuTgpAdjustable || WpfBackend.GpuDynamicBoostAdjustable ||
                   WpfBackend.SupportsFeatureWithCapability("PerfTuning", "CpuPerformanceTuning") ||
                   WpfBackend.SupportsFeatureWithCapability("PerfTuning", "FanSettings");
        }
    }
}
