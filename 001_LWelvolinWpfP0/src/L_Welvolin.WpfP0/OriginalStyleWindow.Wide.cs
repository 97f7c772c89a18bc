using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CalleVel;
using CalleVel.Display;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

/// <summary>宽屏窗口读写主窗口状态的入口：都走主窗口自己的控件与处理器，两个窗口同一条路径。</summary>
public partial class OriginalStyleWindow
{
    /// <summary>后端连上（或换了一个）时通知宽屏窗口。</summary>
    internal event Action? BackendReady;

    internal BackendProbe? CurrentBackend => _backendProbe;

    /// <summary>唤醒后 10 秒内的通道恢复属于系统强制重放（非用户操作），本次不弹提示。</summary>
    private bool ConsumeForcedRestore()
        => _lastWakeRestoreTick > 0 && Environment.TickCount64 - _lastWakeRestoreTick < 10000;

    /// <summary>对话框的父窗口：主窗口隐藏时用可见的宽屏窗口。</summary>
    private Window? TryFindWindow() => IsVisible ? this : _wideWindow?.IsVisible == true ? _wideWindow : null;

    // ---- 电池 ----
    internal (string Info, int Mode, string Limit) WideBattery()
    {
        // The button order is the mode index: 0, 1, 2. It must match the switch in
        // WideSetBatteryMode.
        var buttons = new[] { BatteryLongButton, BatteryBalancedButton, BatteryWorkButton };
        // FindIndex returns -1 when no battery button is checked.
        return (BatteryInfo.Text, Array.FindIndex(buttons, b => b.IsChecked == true), ChargeLimitStatus.Text);
    }

    internal bool WideBatteryModeVisible => BatteryModePanel.Visibility == Visibility.Visible;

    internal void WideSetBatteryMode(int mode)
    {
        // Indices outside 0–2 are ignored, so no handler runs.
        var button = mode switch { 0 => BatteryLongButton, 1 => BatteryBalancedButton, 2 => BatteryWorkButton, _ => null };
        if (button != null) BatteryMode_Click(button, new RoutedEventArgs());
    }

    internal bool WideChargeLimitVisible => ChargeLimitRow.Visibility == Visibility.Visible;

    internal (bool Enabled, string Low, string High, string Status, bool Experiment) WideChargeLimit()
        => (ChargeLimitSwitch.IsChecked == true, ChargeLimitLowBox.Text, ChargeLimitHighBox.Text,
            ChargeLimitStatus.Text, ChargeSliderToggle.IsChecked == true);

    internal void WideSetChargeLimitEnabled(bool enabled)
    {
        // Setting IsChecked in code does not raise Click. The state is written first so the
        // handler invoked next reads the new value.
        ChargeLimitSwitch.IsChecked = enabled;
        ChargeLimitSwitch_Click(ChargeLimitSwitch, new RoutedEventArgs());
    }

    internal void WideApplyChargeLimit(string low, string high)
    {
        // Both boxes are filled before the apply handler runs, because that handler takes its
        // values from them.
        ChargeLimitLowBox.Text = low;
        ChargeLimitHighBox.Text = high;
        ChargeLimitApply_Click(ChargeLimitApplyButton, new RoutedEventArgs());
    }

    /// <summary>「滑块限充」实验项（主窗口的 ChargeSliderToggle）。</summary>
    internal bool WideChargeExperimentSupported => ChargeSliderToggle.Visibility == Visibility.Visible;

    internal void WideSetChargeExperiment(bool on)
    {
        ChargeSliderToggle.IsChecked = on;
        ChargeSliderToggle_Click(ChargeSliderToggle, new RoutedEventArgs());
    }

    // ---- 屏幕 ----
    internal (string Text, int RefreshHz, int MaxRefreshHz, bool AutoRefresh, int Brightness) WideDisplay()
    {
        // A non-positive rate leaves the " · Hz" suffix off the text, but the raw value is still
        // returned.
        int hz = ScreenNative.GetRefreshRate(null);
        string text = "";
        try
        {
            // Any failure reading the primary screen leaves the text empty.
            var bounds = System.Windows.Forms.Screen.PrimaryScreen?.Bounds;
            if (bounds is { } b) text = $"{b.Width} × {b.Height}" + (hz > 0 ? $" · {hz} Hz" : "");
        }
        catch { }
        return (text, hz, _refreshHighHz, AutoRefreshSwitch.IsChecked == true, (int)Math.Round(BrightnessSlider.Value));
    }

    /// <summary>
    /// Tags that do not parse or are not positive are dropped, so the array holds only real rates.
    /// </summary>
    internal int[] WideRefreshRates()
        => _miniRefreshButtons.Select(b => int.TryParse(b.Tag as string, out var hz) ? hz : 0).Where(hz => hz > 0).ToArray();

    /// <summary>拖动主窗口亮度滑块（Brightness_Changed 下发并弹 OSD）。</summary>
    internal void WideSetBrightness(int percent) => BrightnessSlider.Value = Math.Clamp(percent, 0, 100);

    internal void WideSetAutoRefresh(bool on)
    {
        AutoRefreshSwitch.IsChecked = on;
        AutoRefresh_Click(AutoRefreshSwitch, new RoutedEventArgs());
    }

    internal bool WideDisplayEffectSupported => DisplayEffectSwitch.Visibility == Visibility.Visible;

    // ---- 快捷磁贴 / 更多开关 ----
    internal (string Key, string Label, string Symbol, bool Enabled)[] WideQuickTiles()
        => QuickTileGrid.Children.OfType<ToggleButton>()
            .Where(tile => tile.Tag is string)
            .Select(tile =>
            {
                var key = (string)tile.Tag;
                // The key is matched case-insensitively. A missing label falls back to the key and
                // a missing icon to an empty string.
                var entry = QuickTileCatalog.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
                return (key, QuickSwitchService.Label(key, entry.Label ?? key), entry.Icon ?? "", tile.IsChecked == true);
            })
            .ToArray();

    internal void WideEditQuickTiles() => CustomTile_Click(CustomTile, new RoutedEventArgs());

    internal (string Group, (string Key, string Label, bool On)[] Tiles)[] WideMoreSwitches()
    {
        var quick = _services?.QuickSwitches;
        // With no services there are no groups to show.
        if (quick == null) return Array.Empty<(string, (string, string, bool)[])>();
        return quick.Groups
            .Select(group => (group.Title, group.Items.Where(item => quick.Supports(item.Key))
                .Select(item => (item.Key, item.Label, quick.GetState(item.Key))).ToArray()))
            .Where(group => group.Item2.Length > 0)
            .ToArray();
    }

    internal Task<string> WideCheckForUpdatesAsync() => CheckForUpdatesAsync();

    // ---- 灯光 ----
    internal (string Label, int Seconds)[] WideLightIdleOptions()
        => LightIdleCombo.Items.OfType<ComboBoxItem>()
            .Select(item => (item.Content?.ToString() ?? "", int.TryParse(item.Tag as string, out var s) ? s : 0))
            .ToArray();

    /// <summary>
    /// Without services, the saved config value is used, defaulting to 0.
    /// </summary>
    internal int WideLightIdleSeconds() => _services?.Lighting.LightIdleSeconds ?? AppConfig.Get("lighting_idle_seconds", 0);

    /// <summary>保存空闲关灯秒数并同步 GCU 计时器；主窗口下拉与宽屏都调这里。</summary>
    internal void WideSetLightIdleSeconds(int seconds)
    {
        if (_services != null)
            _services.Lighting.SetLightIdleSeconds(seconds);
        else
        {
            // Only the fallback path clamps negative values to 0 before saving.
            AppConfig.Set("lighting_idle_seconds", Math.Max(0, seconds));
            AppConfig.Flush();
        }
        // The flag is raised only while the combo is selected from code, so its change handling
        // can tell a sync from a user pick.
        _syncingLighting = true;
        SelectComboByTag(LightIdleCombo, seconds);
        _syncingLighting = false;
    }

    internal bool WideLightOffOnBattery => LightOffOnBatteryCheck.IsChecked == true;

    internal void WideSetLightOffOnBattery(bool on)
    {
        LightOffOnBatteryCheck.IsChecked = on;
        LightOffOnBattery_Click(LightOffOnBatteryCheck, new RoutedEventArgs());
    }

    // ---- 水冷 ----
    internal bool WideLiquidVisible => LiquidSection.Visibility == Visibility.Visible;

    internal bool WideLiquidSupported => LiquidPumpCombo.IsEnabled;

    internal string WideLiquidStatus => LiquidStatusButton.Content?.ToString() ?? "";

    internal bool WideLiquidConnected
    {
        get
        {
            var route = EnsureWaterCoolerRouting();
            // A BLE route reports its own link state. Otherwise the hardware's reported connection
            // is used.
            return route?.IsBleRoute == true ? route.IsBleConnected : _backendProbe?.Hw?.LcReportedConnected == true;
        }
    }

    /// <summary>
    /// -1 means neither the route nor the hardware gave a value. The same applies to WideLiquidFan.
    /// </summary>
    internal int WideLiquidPump => EnsureWaterCoolerRouting()?.PumpProfile ?? _backendProbe?.Hw?.LcPumpControl ?? -1;

    internal int WideLiquidFan => EnsureWaterCoolerRouting()?.FanProfile ?? _backendProbe?.Hw?.LcFanControl ?? -1;

    internal bool WideLiquidCurveSupported => EnsureWaterCoolerRouting() is { IsBleRoute: true, IsBleConnected: true };

    internal IReadOnlyList<WaterCoolerCurvePoint> WideLiquidCurvePoints
        => EnsureWaterCoolerRouting()?.CurvePoints ?? WaterCoolerCurve.Load();

    /// <summary>保存并启用水冷温度曲线（与曲线对话框同一路径）。</summary>
    internal async Task<bool> WideSetLiquidCurveAsync(IReadOnlyList<WaterCoolerCurvePoint> points, int pumpStart, int pumpTurbo)
    {
        var route = EnsureWaterCoolerRouting();
        // With no route, no curve is sent and false is returned. The UI is refreshed in every
        // case.
        bool ok = route != null && await route.SetCurveAsync(points, pumpStart, pumpTurbo);
        RefreshLiquidCoolingUi();
        return ok;
    }

    internal bool WideLiquidLightSupported => EnsureWaterCoolerRouting()?.SupportsLight == true;

    internal IReadOnlyList<LiquidLightOption> WideLiquidLightOptions
        => EnsureWaterCoolerRouting()?.LightOptions ?? LiquidCoolingLightService.Options(_backendProbe?.Hw);

    internal string WideLiquidLightProfile => EnsureWaterCoolerRouting()?.LightProfile ?? LiquidCoolingLightService.SavedProfile;

    internal System.Drawing.Color WideLiquidLightColor => EnsureWaterCoolerRouting()?.LightColor ?? LiquidCoolingLightService.SavedColor;

    internal async Task<bool> WideApplyLiquidLightAsync(string profile, System.Drawing.Color color)
    {
        bool ok = await DashboardCommands.ApplyLiquidLightAsync(profile, color);
        if (ok) RefreshLiquidLightUi();
        return ok;
    }
}
