/*
 * Drives the battery, brightness, layout and performance-mode parts of the main window. Each
 * charge-limit action disables the switch and apply button and runs the write on a worker thread.
 * The write goes through DashboardCommands when _services is set and through
 * ChargeLimitApplyService otherwise. The result is shown in ChargeLimitStatus and the controls are
 * re-enabled in finally. Lighting helpers try _services first, then _backendProbe, and return
 * false when both are null. The _syncingBatteryLimit and _syncingBrightness flags mark slider
 * changes made by code, so change handlers skip hardware writes, and the polling fields use -2 to
 * mean not observed yet.
 */
using System;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.Battery;
using CalleVel.Display;
using CalleVel.Hardware;
using CalleVel.Hardware.Ec;
using CalleVel.I18n;
using CalleVel.Ipc;
using CalleVel.Mode;
using CalleVel.Platform;
using CalleVel.Report;
using CalleVel.Voice;
using CalleVel.Gpu;
using CalleVel.Ucc;
using CalleVel.Win64;

namespace L_Welvolin.WpfP0;

/// <summary>原版风格主窗口：性能模式、充电阈值、电池滑动条、亮度。</summary>
public partial class OriginalStyleWindow : Window, System.Windows.Markup.IComponentConnector
{
    /// <summary>充电阈值启停：启用时校验并写入阈值；禁用时恢复默认。</summary>
    private async void ChargeLimitSwitch_Click(object sender, RoutedEventArgs e)
    {
        // The switch has already toggled when Click fires, so IsChecked is the state the user
        // asked for.
        var enable = ChargeLimitSwitch.IsChecked == true;
        int low = 0, high = 0;
        string err;
        // Thresholds are validated only when enabling. On bad input the switch is unchecked again,
        // so it never shows on while nothing was written.
        if (enable && !TryReadChargeThreshold(out low, out high, out err))
        {
            ChargeLimitStatus.Text = err;
            ChargeLimitSwitch.IsChecked = false;
            return;
        }

        // Both controls stay disabled until finally, so a second click cannot start an overlapping
        // write.
        ChargeLimitSwitch.IsEnabled = false;
        ChargeLimitApplyButton.IsEnabled = false;
        try
        {
            // Task.Run keeps the write off the UI thread. When disabling, low and high stay 0 and
            // are not passed on.
            var r = await Task.Run(() => enable
                ? (_services != null
                    ? DashboardCommands.EnableChargeLimitRaw(low, high)
                    : EnableChargeLimitDirect(low, high))
                : (_services != null
                    ? DashboardCommands.DisableChargeLimitRaw()
                    : DisableChargeLimitDirect()));
            // The restore setting is saved only after a successful write, so the next start
            // reapplies what the hardware actually accepted.
            if (r.Ok)
            {
                if (enable)
                {
                    WpfBackend.SaveBatteryLimitRestore(true, low, high);
                    // High is shown before low. For low 60 and high 80 the text reads the prefix,
                    // 80, the separator, then 60%.
                    ChargeLimitStatus.Text = WpfStrings.OriginalStyleWindow_xaml_Text_18 + high + WpfStrings.ChargeStartSeparator + low + "%" + WpfStrings.ClosingParen;
                }
                else
                {
                    WpfBackend.SaveBatteryLimitRestore(false, 0, 0);
                    ChargeLimitStatus.Text = WpfStrings.OriginalStyleWindow_xaml_Text_20;
                }
            }
            else
            {
                ChargeLimitStatus.Text = (enable ? WpfStrings.OriginalStyleWindow_xaml_Text_19 : WpfStrings.OriginalStyleWindow_xaml_Text_21) + r.Detail;
                // After a failed write the switch may not match the hardware, so the real state is
                // read back.
                await RefreshBatteryLimitStateAsync();
            }
        }
        catch (Exception ex)
        {
            ChargeLimitStatus.Text = WpfStrings.OriginalStyleWindow_xaml_Text_22 + ex.Message;
            // A thrown exception is handled like a failed result: the message is shown and the
            // state is read back.
            await RefreshBatteryLimitStateAsync();
        }
        finally
        {
            ChargeLimitSwitch.IsEnabled = true;
            ChargeLimitApplyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Apply writes new thresholds without changing the switch first. The switch is checked only on
    /// success, and a failure leaves it as it was with no read-back.
    /// </summary>
    private async void ChargeLimitApply_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadChargeThreshold(out var low, out var high, out var err))
        {
            ChargeLimitStatus.Text = err;
            return;
        }

        ChargeLimitSwitch.IsEnabled = false;
        ChargeLimitApplyButton.IsEnabled = false;
        try
        {
            var r = await Task.Run(() =>
                _services != null
                    ? DashboardCommands.EnableChargeLimitRaw(low, high)
                    : EnableChargeLimitDirect(low, high));
            if (r.Ok)
            {
                WpfBackend.SaveBatteryLimitRestore(true, low, high);
                // Checking the switch from code does not raise Click, so ChargeLimitSwitch_Click
                // does not run again here.
                ChargeLimitSwitch.IsChecked = true;
                ChargeLimitStatus.Text = WpfStrings.OriginalStyleWindow_xaml_Text_23 + high + WpfStrings.ChargeStartSeparator + low + "%" + WpfStrings.ClosingParen;
            }
            else
            {
                ChargeLimitStatus.Text = WpfStrings.OriginalStyleWindow_xaml_Text_24 + r.Detail;
            }
        }
        catch (Exception ex)
        {
            ChargeLimitStatus.Text = WpfStrings.OriginalStyleWindow_xaml_Text_25 + ex.Message;
        }
        finally
        {
            ChargeLimitSwitch.IsEnabled = true;
            ChargeLimitApplyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Restore unchecks the switch before the call, whatever the outcome, and does not read the
    /// state back on failure.
    /// </summary>
    private async void ChargeLimitRestore_Click(object sender, RoutedEventArgs e)
    {
        ChargeLimitSwitch.IsEnabled = false;
        ChargeLimitApplyButton.IsEnabled = false;
        ChargeLimitSwitch.IsChecked = false;
        try
        {
            var r = await Task.Run(() =>
                _services != null
                    ? DashboardCommands.DisableChargeLimitRaw()
                    : DisableChargeLimitDirect());
            ChargeLimitStatus.Text = r.Ok
                ? WpfStrings.OriginalStyleWindow_xaml_Text_20
                : WpfStrings.OriginalStyleWindow_xaml_Text_21 + r.Detail;
            if (r.Ok)
                WpfBackend.SaveBatteryLimitRestore(false, 0, 0);
        }
        catch (Exception ex)
        {
            // This message adds the exception type name, unlike the other charge-limit error
            // messages.
            ChargeLimitStatus.Text = "恢复默认失败：" + ex.GetType().Name + " " + ex.Message;
        }
        finally
        {
            ChargeLimitSwitch.IsEnabled = true;
            ChargeLimitApplyButton.IsEnabled = true;
        }
    }

    /// <summary>直连（无 _services 时）：委托 <see cref="ChargeLimitApplyService"/>。</summary>
    private static ServiceResult EnableChargeLimitDirect(int low, int high)
        => L_Welvolin.WpfP0.Services.ChargeLimitApplyService.ApplyThreshold(low, high);

    private static ServiceResult DisableChargeLimitDirect()
        => L_Welvolin.WpfP0.Services.ChargeLimitApplyService.DisableThreshold();

    /// <summary>
    /// Every Set…ServiceAsync helper follows one order: _services.Lighting if present, else
    /// _backendProbe, else false. A failed result becomes false with no detail.
    /// </summary>
    private async Task<bool> SetKeyboardEffectServiceAsync(string effect)
    {
        if (_services != null)
        {
            var r = await _services.Lighting.SetKeyboardEffectAsync(effect);
            return r.Ok;
        }
        if (_backendProbe != null)
            return await _backendProbe.SetKeyboardEffectAsync(effect);
        return false;
    }

    private async Task<bool> SetLightbarEffectServiceAsync(string effect)
    {
        if (_services != null)
        {
            var r = await _services.Lighting.SetLightbarEffectAsync(effect);
            return r.Ok;
        }
        if (_backendProbe != null)
            return await _backendProbe.SetLightbarEffectAsync(effect);
        return false;
    }

    private async Task<bool> SetLogoEffectServiceAsync(string effect)
    {
        if (_services != null)
        {
            var r = await _services.Lighting.SetLogoEffectAsync(effect);
            return r.Ok;
        }
        if (_backendProbe != null)
            return await _backendProbe.SetLogoEffectAsync(effect);
        return false;
    }

    private async Task<bool> SetHingeEffectServiceAsync(string effect)
    {
        if (_services != null)
        {
            var r = await _services.Lighting.SetHingeEffectAsync(effect);
            return r.Ok;
        }
        if (_backendProbe != null)
            return await _backendProbe.SetHingeEffectAsync(effect);
        return false;
    }

    private async Task<bool> SetSyncEffectServiceAsync(string effect)
    {
        if (_services != null)
        {
            var r = await _services.Lighting.SetSyncEffectAsync(effect);
            return r.Ok;
        }
        if (_backendProbe != null)
            return await _backendProbe.SetSyncEffectAsync(effect);
        return false;
    }

    private async Task<bool> SetKeyboardPowerServiceAsync(bool on)
    {
        if (_services != null)
        {
            var r = await _services.Lighting.SetKeyboardPowerAsync(on);
            return r.Ok;
        }
        if (_backendProbe != null)
            return await _backendProbe.SetKeyboardPowerAsync(on);
        return false;
    }

    /// <summary>
    /// Light power goes through the intent dispatcher as a SetLightPowerIntent rather than a
    /// Lighting method. The topic string is passed through unchanged.
    /// </summary>
    private async Task<bool> SetLightPowerServiceAsync(string topic, bool on)
    {
        if (_services != null)
        {
            var r = await _services.Intents.DispatchAsync(new SetLightPowerIntent(topic, on));
            return r.Ok;
        }
        if (_backendProbe != null)
            return await _backendProbe.SetLightPowerAsync(topic, on);
        return false;
    }

    /// <summary>
    /// Valid input means a start value of 1–99, a stop value of 2–100, and start strictly below
    /// stop. The text is trimmed, so " 70 " is accepted, while 60/60 fails the order check.
    /// </summary>
    private bool TryReadChargeThreshold(out int low, out int high, out string error)
    {
        // These defaults never reach callers: TryParse overwrites both values before any return,
        // and on a parse failure it leaves 0.
        low = 60;
        high = 80;
        error = "";
        if (!int.TryParse(ChargeLimitLowBox.Text.Trim(), out low) || low < 1 || low > 99)
        {
            error = WpfStrings.ChargeStartRangeError;
            return false;
        }
        if (!int.TryParse(ChargeLimitHighBox.Text.Trim(), out high) || high < 2 || high > 100)
        {
            error = WpfStrings.ChargeStopRangeError;
            return false;
        }
        if (low >= high)
        {
            error = WpfStrings.ChargeOrderInvalid;
            return false;
        }
        return true;
    }

    // ===== 事件 =====
    /// <summary>充电大开关：开=电池 Slider 显示（持久化，跨启动记住）；关=写回满充 + 电池 Slider 隐藏。</summary>
    private async void ChargeSliderToggle_Click(object sender, RoutedEventArgs e)
    {
        // The setting is saved through the ChargeLimit service or, without services, as 1/0 under
        // "charge_limit_slider". That is how it persists across launches.
        var on = ChargeSliderToggle.IsChecked == true;
        if (_services != null)
            _services.ChargeLimit.SetSliderEnabled(on);
        else
            AppConfig.Set("charge_limit_slider", on ? 1 : 0);
        BatteryLimitSlider.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (BatteryLimitSliderText != null)
            BatteryLimitSliderText.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The pin row and slider stage are refreshed on both paths, before the on/off branches
        // split.
        RefreshChargeGatePinRow(on);

        ApplyBatterySliderStage();

        if (on)
        {
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_26;
        }
        else
        {
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_27;
            // The full-charge write-back is awaited before the highlight and slider are reset, so
            // the slider shows the limit after the write.
            await WriteBackFullChargeAfterSliderOffAsync();
            ApplyBatteryModeHighlight(0);
            // The flag makes BatteryLimitSlider_Changed ignore this value, so setting it does not
            // schedule an EC write.
            _syncingBatteryLimit = true;
            BatteryLimitSlider.Value = BatteryControl.ResolveDisplayLimitPercent();
            _syncingBatteryLimit = false;
        }
    }

    /// <summary>滑动条变化（UI 线程）：抖动时不立即写 EC；停顿 500ms 后合并只写最后一档。</summary>
    private void BatteryLimitSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Changes made by code and changes before the window has loaded, such as the initial XAML
        // value, are ignored.
        if (_syncingBatteryLimit || BatteryLimitSlider == null || !IsLoaded)
            return;
        // The slider value is a double, so it is rounded: 79.6 becomes 80.
        var v = (int)Math.Round(e.NewValue);
        if (BatteryLimitSliderText != null)
            BatteryLimitSliderText.Text = v + "%";
        ArmBatteryLimitDebounce(v);
    }

    /// <summary>
    /// The timer is created once and its Tick handler attached once. Later calls only replace the
    /// pending value and restart the countdown.
    /// </summary>
    private void ArmBatteryLimitDebounce(int percent)
    {
        if (_batteryLimitDebounce == null)
        {
            _batteryLimitDebounce = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _batteryLimitDebounce.Tick += BatteryLimitDebounce_Tick;
        }

        _batteryLimitPendingPercent = percent;
        // Stop then Start restarts the full 500 ms each time. Values 70, 75 and 80 within half a
        // second produce a single write of 80.
        _batteryLimitDebounce.Stop();
        _batteryLimitDebounce.Start();
    }

    /// <summary>停顿后应用最后一档并写 EC（<see cref="ChargeLimitApplyService.ApplySliderPercent"/>）。</summary>
    private void BatteryLimitDebounce_Tick(object sender, EventArgs e)
    {
        // Stopping makes the timer fire only once per pause.
        _batteryLimitDebounce?.Stop();
        var v = _batteryLimitPendingPercent;
        // -1 means nothing is pending, for example after FlushPendingBatteryLimit has already
        // written the value.
        if (v < 0)
            return;

        ApplyBatteryLimitNow(v);
        _batteryLimitPendingPercent = -1;
    }

    /// <summary>窗口关闭时写最后一档（避免拖动后立刻关窗丢失写入）。</summary>
    private void FlushPendingBatteryLimit()
    {
        _batteryLimitDebounce?.Stop();
        var v = _batteryLimitPendingPercent;
        if (v < 0)
            return;

        // The pending value is cleared before writing, so a repeat flush does nothing even if the
        // write throws.
        _batteryLimitPendingPercent = -1;
        ApplyBatteryLimitNow(v);
    }

    private void ApplyBatteryLimitNow(int value)
    {
        // A null Hw is passed straight to ApplySliderPercent, which decides how to handle a
        // missing backend.
        var outcome = ChargeLimitApplyService.ApplySliderPercent(_backendProbe?.Hw, value);
        if (!outcome.Ok)
        {
            StatusText.Text = outcome.Detail;
            // On failure, if the service gives a rollback percent, the slider is moved back under
            // the sync flag. That avoids a new write, and the value is clamped to the slider's
            // Minimum–Maximum.
            if (outcome.RollbackPercent is { } rb)
            {
                _syncingBatteryLimit = true;
                BatteryLimitSlider.Value = Math.Clamp(rb, BatteryLimitSlider.Minimum, BatteryLimitSlider.Maximum);
                _syncingBatteryLimit = false;
            }
            return;
        }

        // The highlight is updated only after a successful write.
        ApplyBatterySliderHighlight(value);
        StatusText.Text = outcome.Detail;
    }

    private void RefreshBrightness()
    {
        try
        {
            // Reading is skipped while the user holds the slider, so polling does not pull the
            // thumb away mid-drag.
            if (BrightnessSlider == null || BrightnessSlider.IsMouseCaptureWithin)
                return;
            // The slider updates only when the OS value differs by 0.5 or more. A slider at 50
            // with the OS at 50 is left alone.
            if (ScreenBrightness.TryGet(out var percent) && Math.Abs(BrightnessSlider.Value - percent) >= 0.5)
            {
                _syncingBrightness = true;
                BrightnessSlider.Value = Math.Clamp(percent, 0, 100);
                BrightnessText.Text = percent + "%";
                _syncingBrightness = false;
            }
        }
        catch
        {
            // The flag is reset if anything throws between setting and clearing it, so later user
            // changes are still written.
            _syncingBrightness = false;
        }
    }

    private void Brightness_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (BrightnessText == null)
            return;

        // The label follows every change, including changes made by code; only the hardware write
        // is skipped while syncing.
        var value = (int)Math.Round(e.NewValue);
        BrightnessText.Text = value + "%";
        if (_syncingBrightness)
            return;

        try
        {
            if (_services != null)
                _services.Display.SetBrightness(value);
            else
                ScreenBrightness.Set(value);
            // The OSD shows after the write is issued. Any exception from the write or the OSD is
            // swallowed.
            OsdService.Show(QuickGlyph("monitoroff"), WpfStrings.OsdBrightness, value + "%");
        }
        catch
        {
        }
    }

    private void UpdateContentWidth()
    {
        // The viewport minus 24 is the preferred width. If it is still 100 or less, such as before
        // first layout, ActualWidth minus 30 is tried, and if that also fails nothing is resized.
        var width = MainScroll.ViewportWidth - 24d;
        if (width <= 100)
            width = MainScroll.ActualWidth - 30d;
        if (width <= 100)
            return;

        // The width is capped at the window width minus 24, but only when the window has a real
        // size above 100.
        var maxByWindow = ActualWidth - 24d;
        if (maxByWindow > 100 && width > maxByWindow)
            width = maxByWindow;

        ContentPanel.Width = width;
        if (!_wideMode)
        {
            // In compact mode the mode grid and battery panel are at least 120 wide. In wide mode
            // NaN returns them to automatic sizing.
            var compactPanelWidth = Math.Max(120d, width);
            if (ModeGrid != null)
                ModeGrid.Width = compactPanelWidth;
            if (BatteryModePanel != null)
                BatteryModePanel.Width = compactPanelWidth;
        }
        else
        {
            if (ModeGrid != null)
                ModeGrid.Width = double.NaN;
            if (BatteryModePanel != null)
                BatteryModePanel.Width = double.NaN;
        }
        // Wide mode uses two columns with an 8 px gap and a 340 minimum. A width of 1000 gives 496
        // per child, and a width of 600 gives 340 instead of 296.
        var childWidth = _wideMode ? Math.Max(340d, (width - 8d) / 2d) : width;
        foreach (var child in ContentPanel.Children)
        {
            if (child is FrameworkElement fe)
                fe.Width = childWidth;
        }
    }

    private void ApplyWideMode(bool wide)
    {
        _wideMode = wide;
        if (wide)
        {
            // Wide mode allows 920–1600 and starts at 1100 or the work area minus 40, whichever is
            // smaller. Compact mode is fixed at 440.
            MaxWidth = 1600;
            MinWidth = 920;
            Width = Math.Min(1100, SystemParameters.WorkArea.Width - 40);
            WideButton.Content = WpfStrings.OriginalStyleWindow_xaml_Content;
        }
        else
        {
            MaxWidth = 440;
            MinWidth = 440;
            Width = 440;
            WideButton.Content = WpfStrings.OriginalStyleWindow_xaml_Content_2;
        }
        // The resize is queued at Loaded priority, so it measures the viewport after the new Width
        // has been laid out.
        Dispatcher.BeginInvoke(new Action(UpdateContentWidth), DispatcherPriority.Loaded);
    }

    // ===== 选中态视觉 =====
    private static void ClearSegmentBorders(Panel panel)
    {
        // Only ToggleButton children are reset; other children of the panel keep their look.
        var border = (Brush)Application.Current.Resources["CardBorderBrush"];
        var control = (Brush)Application.Current.Resources["ControlBrush"];
        var normal = (FontFamily)Application.Current.Resources["AppFontFamily"];
        foreach (var child in panel.Children)
        {
            if (child is ToggleButton b)
            {
                b.BorderBrush = border;
                b.BorderThickness = new Thickness(1);
                b.Background = control;
                b.FontFamily = normal;
                b.FontWeight = FontWeights.Normal;
            }
        }
    }

    /// <summary>
    /// The direct parent must be a Panel for the siblings to be cleared; otherwise nothing changes.
    /// Border thickness stays 1 in both states, so only the colour and font mark the selection.
    /// </summary>
    private static void HighlightSegment(ToggleButton selected, Color? overrideColor = null)
    {
        if (selected.Parent is not Panel panel)
            return;
        ClearSegmentBorders(panel);
        var control = (Brush)Application.Current.Resources["ControlBrush"];
        var bold = (FontFamily)Application.Current.Resources["AppFontBoldFamily"];
        var accent = overrideColor ?? ((SolidColorBrush)Application.Current.Resources["AccentBrush"]).Color;
        selected.BorderBrush = new SolidColorBrush(accent);
        selected.BorderThickness = new Thickness(1);
        selected.Background = control;
        selected.FontFamily = bold;
        selected.FontWeight = FontWeights.Bold;
    }

    // ===== 模式切换逻辑 =====
    /// <summary>同步自定义窗口绑定（视觉 3 档 + 自定义绑定 preset）。</summary>
    private void SyncCustomWindowMode(int mode)
    {
        // Binding happens only while the custom window is open.
        if (_customModeWindow == null || !_customModeWindow.IsVisible)
            return;
        // Visual modes map as 0 balanced, 1 turbo, 2 silent, 3 or 4 the custom id. Any other mode
        // gives an empty id and is skipped.
        string? id = mode switch
        {
            2 => PerfModeDefinition.BuiltInId(PerfModeKind.Silent),
            1 => PerfModeDefinition.BuiltInId(PerfModeKind.Turbo),
            0 => PerfModeDefinition.BuiltInId(PerfModeKind.Balanced),
            3 or 4 => ResolveCustomModeId(),
            _ => "",
        };
        // Rebinding to the same id is skipped.
        if (string.IsNullOrWhiteSpace(id) || string.Equals(id, _customWindowModeId, StringComparison.Ordinal))
            return;
        _customWindowModeId = id;
        _customModeWindow.BindMode(id);
    }

    /// <summary>按模式同步 GPU 显卡数据库（同模式重按跳过）。</summary>
    private void SyncGpuDbForMode(int mode, string reason)
    {
        try
        {
            // Only the three built-in visual modes 0–2 are synced.
            if (mode < 0 || mode > 2)
                return;
            if (_backendProbe?.Hw == null || (!_backendProbe.Hw.IsGcuConnected && _backendRoute != BackendRoute.Ec))
                return;
            // Attach runs before GpuDbAvailable is read, so availability reflects the current
            // hardware and service.
            WpfBackend.Attach(_backendProbe.Hw, _backendProbe.Service);
            if (!WpfBackend.GpuDbAvailable)
            {
                // The "db-skip" key makes the skip log show only when its content changes, not on
                // every call.
                Logger.WriteLineIfChanged("db-skip",
                    $"[db] 跳过：gen={WpfBackend.DgpuGeneration?.ToString() ?? "?"} · gcuVariant={WpfBackend.GcuVariant} · gcu={WpfBackend.MachineGcuConnected}");
                return;
            }

            if (mode == _lastDbVisualMode)
                return;
            // The mode is recorded before the sync runs, so if the sync throws, pressing the same
            // mode again does not retry it. A skip for unavailability does not record the mode.
            _lastDbVisualMode = mode;
            WpfBackend.GpuDbSyncForVisualMode(mode, reason);
        }
        catch
        {
            // 显卡数据库非显示风扇、模式切换的必要前置
        }
    }

    // ===== 外置 UI 给切换台使用的稳定入口 =====
    internal bool WideModeSwitchPending => _modeSwitchInFlight || _pendingMode >= 0;

    /// <summary>TURBO 档按钮是否可见。</summary>
    internal bool WideTurboModeVisible =>
        TurboModeButton.Visibility == System.Windows.Visibility.Visible;

    /// <summary>极限档按钮是否可见。</summary>
    internal bool WideExtremeModeVisible =>
        ExtremeModeButton.Visibility == System.Windows.Visibility.Visible;

    private static int VisualModeForId(string? id)
    {
        // Any id starting with "custom", in any case, is visual mode 3. Other ids must match
        // exactly and in lower case: "silentturbo" and "turbo" both give 1, and "Turbo" gives -1.
        if (string.IsNullOrWhiteSpace(id))
            return -1;
        if (id.StartsWith("custom", StringComparison.OrdinalIgnoreCase))
            return 3;
        return id switch
        {
            "silent" => 2,
            "balanced" => 0,
            "silentturbo" => 1,
            "turbo" => 1,
            _ => -1,
        };
    }

    /// <summary>是否 NUC/Umi 系列机型：按指纹 <see cref="WpfBackend.MachineIsNucUmiFamily"/> 判定，未知机器按非 NUC 处理。</summary>
    private static bool IsNucLike()
    {
        // When no hardware or program is resolved, the machine is treated as not NUC/Umi.
        return WpfBackend.HwOrProgram != null && WpfBackend.MachineIsNucUmiFamily;
    }

    /// <summary>若自定义运行中发生外部模式切换，将显示退回真实档位。</summary>
    private static void ClearStaleCustomDisplay(BackendProbe probe, string reason)
    {
        try
        {
            // Only a displayed custom mode can be stale; built-in displays return at once.
            var displayed = PerfModeService.Instance?.DisplayedModeId;
            if (displayed == null || !displayed.StartsWith("custom", StringComparison.OrdinalIgnoreCase))
                return;
            var currentMode = probe.CurrentMode;
            // If the raw mode still equals the mode recorded when custom was entered, no external
            // switch happened.
            if (_customEnterRawMode >= 0 && currentMode == _customEnterRawMode)
                return;
            var realId = currentMode switch
            {
                0 => "balanced",
                1 => "turbo",
                2 => "silent",
                _ => "",
            };
            // Raw modes outside 0–2 cannot be mapped to a built-in id, so the display is left
            // unchanged.
            if (realId.Length == 0)
                return;
            PerfModeService.Instance?.NotifyExternalSwitch(realId);
            Logger.WriteError($"[perfkey] 外部切换退出自定义 ⇒ {realId}（{reason}）");
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[perfkey] 清理自定义显示态失败：" + ex.Message);
        }
    }

    /// <summary>轮询 EC 性能档位：变化时弹 OSD；自定义显示中发生实际切换即退回真实档位。</summary>
    private void PollGcuModeOsd()
    {
        try
        {
            // The probe is copied to a local, so the checks and reads below all use the same
            // instance.
            var probe = _backendProbe;
            var hw = probe?.Hw;
            if (hw != null)
            {
                // Keyboard, touchpad, Fn-lock and mic OSD polls run whenever hardware exists,
                // before the GCU check below.
                PollKeyboardBrightnessOsd();
                PollTouchpadOsd();
                PollFnLockOsd();
                PollMicOsd();
            }

            // A null _services counts as no NUC GPU mode support.
            bool nucGpu = _services?.Gpu.SupportsNucGpuMode ?? false;
            // GCU mode needs a connected GCU on a machine that is neither the Obtaza nor the
            // NUC/Umi family.
            bool gcuMode = hw != null && L_Welvolin.WpfP0.Services.WpfBackend.MachineGcuConnected
                && !L_Welvolin.WpfP0.Services.WpfBackend.MachineIsObtaza
                && !L_Welvolin.WpfP0.Services.WpfBackend.MachineIsNucUmiFamily;
            if (probe == null || hw == null || (!gcuMode && !nucGpu))
                return;

            var rawNow = probe.CurrentMode;
            if (PerfModeService.Instance?.DisplayedModeId?.StartsWith("custom", StringComparison.OrdinalIgnoreCase) == true
                || (ModeSettings.ActiveModeId?.StartsWith("custom", StringComparison.OrdinalIgnoreCase) == true))
            {
                // The custom baseline is taken the first time custom is seen, and again while a
                // switch is in flight or pending. That way it ends at the raw mode the custom
                // switch settled on.
                if (_customEnterRawMode == -2 || _modeSwitchInFlight || _pendingMode >= 0)
                    _customEnterRawMode = rawNow;
            }
            else
            {
                // Outside custom, the baseline is reset to -2, so entering custom again records a
                // fresh one.
                _customEnterRawMode = -2;
            }

            // A raw change is acted on only after a first reading exists and when the new reading
            // is not negative.
            if (_lastObservedGcuRawMode != -2 && rawNow >= 0 && rawNow != _lastObservedGcuRawMode)
                ClearStaleCustomDisplay(probe, $"GCU 档位 {_lastObservedGcuRawMode}->{rawNow}");
            _lastObservedGcuRawMode = rawNow;
            var mode = ResolveDisplayMode(probe);
            // The first display mode only seeds the field, so starting the window does not pop an
            // OSD.
            if (_lastObservedGcuMode == -2)
            {
                _lastObservedGcuMode = mode;
                return;
            }
            if (mode < 0 || mode == _lastObservedGcuMode)
                return;
            var prevMode = _lastObservedGcuMode;
            // The new mode is stored before the checks below, so a change suppressed there is not
            // shown later.
            _lastObservedGcuMode = mode;

            // No OSD while this window's own switch is running or pending, or within 1200 ms of
            // the last one. With an OSD at tick 10000, a change seen at 11000 is suppressed.
            if (_modeSwitchInFlight || _pendingMode >= 0
                || Environment.TickCount64 - _lastPerfKeyOsdTick <= 1200)
                return;
            _lastPerfKeyOsdTick = Environment.TickCount64;
            OsdService.Show(string.Empty, WpfStrings.OsdPerformance, ModeOsdName(mode));
            Logger.WriteError($"[perfkey] GCU 轮询档位变化 {prevMode} -> {mode} ⇒ OSD");
        }
        catch
        {
            // EC 读取偶发失败非关键
        }
    }
}
