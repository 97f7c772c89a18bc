/*
 * Drives the window's liquid-cooling panel and its performance-configuration panel.
 * RefreshLiquidCoolingUi decides from a config flag, the hardware probe, a backend capability flag
 * and the water-cooler route whether the section shows and whether its controls can write. It then
 * syncs the pump, fan and light controls under guard flags so that the selection handlers ignore
 * these programmatic changes. The pump, fan, light and color handlers send user choices through
 * the route returned by EnsureWaterCoolerRouting. The performance-config combos are filled once,
 * synced from ModeSettings, and a change is persisted and re-applied when it targets the current
 * mode. The custom-mode editor window is reused while it exists and opened on demand.
 */
using CalleVel;
using CalleVel.Core;
using CalleVel.Hardware;
using CalleVel.Mode;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using System.Runtime.InteropServices;
using System.Windows.Shell;
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;

namespace L_Welvolin.WpfP0;

public partial class OriginalStyleWindow
{
    // ===== 水冷 =====

    /// <summary>根据水冷路由/能力刷新 UI 显隐。</summary>
    private void RefreshLiquidCoolingUi()
    {
        // The light row is built before any branch so that RefreshLiquidLightUi always has
        // controls to fill; repeated calls do nothing once the row exists.
        EnsureLiquidLightRow();

        // While LiquidBody is not visible, only the section's visibility is decided; the combos,
        // status and light row are left untouched until the body is shown.
        if (LiquidBody.Visibility != System.Windows.Visibility.Visible)
        {
            bool forceLiquid = AppConfig.Is("force_liquid_cooling_menu");
            bool hasHardware = _backendProbe?.Hw?.SupportsLiquidCooling == true;
            bool hasRoute = WpfBackend.CapabilityFlag("LiquidCooling");
            // The property pattern is true only for a non-null route whose Route is not None, so a
            // missing route counts as no device.
            bool hasWaterDevice = EnsureWaterCoolerRouting() is { Route: not LiquidCoolingControlRoute.None };
            LiquidSection.Visibility = forceLiquid || hasHardware || hasRoute || hasWaterDevice
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            return;
        }

        try
        {
            var route = EnsureWaterCoolerRouting();
            bool forceLiquid = AppConfig.Is("force_liquid_cooling_menu");
            bool hasControl = forceLiquid || route is { Route: not LiquidCoolingControlRoute.None } || _backendProbe?.Hw?.SupportsLiquidCooling == true || WpfBackend.CapabilityFlag("LiquidCooling");
            LiquidSection.Visibility = hasControl ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (!hasControl)
            {
                return;
            }

            // GCU writes are allowed when the route is a GCU route, or when there is no route at
            // all and the hardware reports liquid support; a non-null route of another kind does
            // not fall back to the hardware flag.
            bool canWriteGcu = route?.IsGcuRoute == true || (route is null && _backendProbe?.Hw?.SupportsLiquidCooling == true);
            bool canWriteBle = route?.IsBleRoute == true;
            // The forced menu flag keeps the controls enabled even when no route can be written.
            if (!forceLiquid && !canWriteGcu && !canWriteBle)
            {
                // Read-only state: the combos are disabled but the curve and pairing buttons stay
                // visible, so the user can still pair or open the curve dialog.
                LiquidStatusButton.Content = WpfStrings.OriginalStyleWindow_xaml_Content_3;
                LiquidPumpCombo.IsEnabled = false;
                LiquidFanCombo.IsEnabled = false;
                LiquidCurveButton.Visibility = System.Windows.Visibility.Visible;
                LiquidPairButton.Visibility = System.Windows.Visibility.Visible;
                LiquidPairButton.Visibility = System.Windows.Visibility.Visible;
                RefreshLiquidLightUi();
                return;
            }

            LiquidStatusButton.Content = WideLiquidConnected ? "已连接" : "未连接";
            LiquidPumpCombo.IsEnabled = true;
            LiquidFanCombo.IsEnabled = true;
            LiquidCurveButton.Visibility = System.Windows.Visibility.Visible;

            // Set while the combos are selected in code, so LiquidPump_SelectionChanged and
            // LiquidFan_SelectionChanged return early instead of writing the same values back to
            // the device.
            _syncingLiquid = true;
            // Falls back from the route's pump profile to the hardware pump control value, then to
            // -1; a value that no item tag parses to leaves the current selection unchanged.
            SelectComboByTag(LiquidPumpCombo, route?.PumpProfile ?? _backendProbe?.Hw?.LcPumpControl ?? -1);
            // When the route reports curve mode, the fan combo shows its "curve" item rather than
            // a numeric profile.
            if (route?.CurveEnabled == true)
            {
                SelectComboByString(LiquidFanCombo, "curve");
            }
            else
            {
                SelectComboByTag(LiquidFanCombo, route?.FanProfile ?? _backendProbe?.Hw?.LcFanControl ?? -1);
            }
            _syncingLiquid = false;
            RefreshLiquidLightUi();
        }
        catch { /* UI 副作用失败不影响主流程 */ }
    }

    /// <summary>
    /// Builds the light row once, in four columns: label, light combo (star), color button and
    /// status text (star). It is appended to LiquidBody collapsed, and RefreshLiquidLightUi decides
    /// when to show it.
    /// </summary>
    private void EnsureLiquidLightRow()
    {
        if (_liquidLightRow != null)
        {
            return;
        }

        var row = new System.Windows.Controls.Grid
        {
            Margin = new System.Windows.Thickness(0, 6, 0, 0),
            Visibility = System.Windows.Visibility.Collapsed
        };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        row.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = WpfStrings.TitleText_Text_2,
            Style = (System.Windows.Style)FindResource("MutedText"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0)
        });

        _liquidLightCombo = new System.Windows.Controls.ComboBox
        {
            Style = (System.Windows.Style)FindResource("RoundCombo"),
            Margin = new System.Windows.Thickness(0, 0, 12, 0)
        };
        // The handlers are attached once at construction; filling the combo later in code is
        // filtered by _syncingLiquidLight inside the handler.
        _liquidLightCombo.SelectionChanged += async (_, _) => await LiquidLight_SelectionChangedAsync();
        System.Windows.Controls.Grid.SetColumn(_liquidLightCombo, 1);
        row.Children.Add(_liquidLightCombo);

        _liquidLightColorButton = new System.Windows.Controls.Button
        {
            Content = WpfStrings.MultiColorLabel_Text,
            Style = (System.Windows.Style)FindResource("MiniButton"),
            MinWidth = 52,
            Margin = new System.Windows.Thickness(0, 0, 8, 0)
        };
        _liquidLightColorButton.Click += async (_, _) => await LiquidColor_ClickAsync();
        System.Windows.Controls.Grid.SetColumn(_liquidLightColorButton, 2);
        row.Children.Add(_liquidLightColorButton);

        _liquidLightStatus = new System.Windows.Controls.TextBlock
        {
            Style = (System.Windows.Style)FindResource("MutedText"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
        };
        System.Windows.Controls.Grid.SetColumn(_liquidLightStatus, 3);
        row.Children.Add(_liquidLightStatus);

        LiquidBody.Children.Add(row);
        // The field is set only after the row is added, and the early return at the top depends on
        // it being non-null.
        _liquidLightRow = row;
    }

    /// <summary>
    /// Mirrors the liquid section's visibility onto the light row, then fills it either with a
    /// disabled placeholder when lighting is not supported or with the available options, selecting
    /// the saved profile.
    /// </summary>
    private void RefreshLiquidLightUi()
    {
        if (_liquidLightRow is null)
        {
            return;
        }

        var supported = WideLiquidLightSupported;
        _liquidLightRow.Visibility = LiquidSection.Visibility == System.Windows.Visibility.Visible
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        if (!supported)
        {
            if (_liquidLightCombo is not null)
            {
                _liquidLightCombo.Items.Clear();
                // The placeholder's Tag is empty, so the selection change it raises reaches
                // LiquidLight_SelectionChangedAsync and stops at its empty-profile check without
                // sending anything.
                _liquidLightCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "未连接/不支持", Tag = "" });
                _liquidLightCombo.SelectedIndex = 0;
                _liquidLightCombo.IsEnabled = false;
            }
            if (_liquidLightColorButton is not null)
            {
                _liquidLightColorButton.IsEnabled = false;
            }
            if (_liquidLightStatus is not null)
            {
                _liquidLightStatus.Text = "水冷未连接";
            }
            return;
        }

        var options = WideLiquidLightOptions;
        var profile = WideLiquidLightProfile;
        // Defaults to the first option when the saved profile matches none; matching is ordinal
        // and the last match wins. For example, option profiles ["a","b"] with profile "b" give
        // index 1.
        var selected = 0;
        // The flag is cleared in finally so that an exception while filling the combo cannot leave
        // later user selections ignored.
        _syncingLiquidLight = true;
        try
        {
            if (_liquidLightCombo is not null)
            {
                _liquidLightCombo.Items.Clear();
                for (var i = 0; i < options.Count; i++)
                {
                    var option = options[i];
                    _liquidLightCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = option.Label, Tag = option.Profile });
                    if (string.Equals(option.Profile, profile, StringComparison.Ordinal))
                    {
                        selected = i;
                    }
                }
                _liquidLightCombo.SelectedIndex = selected;
                _liquidLightCombo.IsEnabled = true;
            }
            if (_liquidLightColorButton is not null)
            {
                // The button background previews the stored light color, converted from
                // System.Drawing to a WPF color.
                _liquidLightColorButton.Background = new SolidColorBrush(ToMediaColor(WideLiquidLightColor));
                _liquidLightColorButton.IsEnabled = true;
            }
            if (_liquidLightStatus is not null)
            {
                // A blank profile clears the status; otherwise it shows the saved prefix followed
                // by the profile name.
                _liquidLightStatus.Text = string.IsNullOrWhiteSpace(profile) ? "" : WpfStrings.SavedPrefix + profile;
            }
        }
        finally
        {
            _syncingLiquidLight = false;
        }
    }

    private async Task LiquidLight_SelectionChangedAsync()
    {
        // Returns for programmatic changes made during RefreshLiquidLightUi and when nothing is
        // selected; only an actual ComboBoxItem carries a profile tag.
        if (_syncingLiquidLight || _liquidLightCombo?.SelectedItem is not System.Windows.Controls.ComboBoxItem item)
        {
            return;
        }

        var profile = item.Tag as string ?? "";
        if (profile.Length == 0)
        {
            return;
        }
        // The chosen profile is sent together with the currently stored light color, and the
        // status reports whether the send succeeded.
        var ok = await WideApplyLiquidLightAsync(profile, WideLiquidLightColor);
        if (_liquidLightStatus is not null)
        {
            _liquidLightStatus.Text = ok ? WpfStrings.LightLiquidSent : WpfStrings.LightLiquidFailed;
        }
    }

    private async Task LiquidColor_ClickAsync()
    {
        var picker = new ColorPickerWindow(WideLiquidLightColor);
        // A cancelled dialog or an empty result returns before anything is saved or sent.
        if (picker.ShowDialog() != true || !picker.Result.HasValue) return;
        var color = picker.Result.Value;
        var route = EnsureWaterCoolerRouting();
        // The color is saved on the route when one exists; with no route, only the apply call
        // below receives it.
        route?.SaveLightColor(color);
        var profile = WideLiquidLightProfile;
        // A profile that LiquidCoolingLightService.IsCustom does not accept is replaced by
        // "custom_static", and the picked color is sent with that profile.
        if (!LiquidCoolingLightService.IsCustom(profile))
        {
            profile = "custom_static";
        }
        var ok = await WideApplyLiquidLightAsync(profile, color);
        if (_liquidLightStatus is not null)
        {
            _liquidLightStatus.Text = ok ? WpfStrings.LiquidColorSent : WpfStrings.LiquidColorFailed;
        }
    }

    private static System.Windows.Media.Color ToMediaColor(System.Drawing.Color color)
        => System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);

    /// <summary>按 Tag 字符串选择 ComboBoxItem。</summary>
    private static void SelectComboByString(System.Windows.Controls.ComboBox combo, string value)
    {
        // Selects the first item whose string Tag matches case-insensitively; non-string tags
        // never match, and no match leaves the selection as it is.
        if (combo is null) return;
        foreach (var item in combo.Items)
        {
            if (item is System.Windows.Controls.ComboBoxItem cbi
                && string.Equals(cbi.Tag as string, value, System.StringComparison.OrdinalIgnoreCase))
            {
                var index = combo.Items.IndexOf(cbi);
                // Setting the index only when it differs avoids raising SelectionChanged for an
                // item that is already selected.
                if (combo.SelectedIndex != index)
                {
                    combo.SelectedIndex = index;
                }
                return;
            }
        }
    }

    /// <summary>按 Tag 整数选择 ComboBoxItem。</summary>
    private static void SelectComboByTag(System.Windows.Controls.ComboBox combo, int value)
    {
        if (combo is null) return;
        foreach (var item in combo.Items)
        {
            // Only string tags that parse as integers can match; for example, value 2 selects the
            // item tagged "2", and an item tagged "x" is skipped.
            if (item is System.Windows.Controls.ComboBoxItem cbi
                && int.TryParse(cbi.Tag as string, out var t)
                && t == value)
            {
                var index = combo.Items.IndexOf(cbi);
                if (combo.SelectedIndex != index)
                {
                    combo.SelectedIndex = index;
                }
                return;
            }
        }
    }

    /// <summary>刷新/连接水冷状态。</summary>
    private async void LiquidStatus_Click(object sender, System.Windows.RoutedEventArgs e) => await WideLiquidStatusActionAsync();

    /// <summary>刷新/连接水冷状态；宽屏水冷卡也走这里。</summary>
    internal async Task<bool> WideLiquidStatusActionAsync()
    {
        // The route is checked in a fixed order: a connected BLE route is disconnected (so the
        // button acts as a toggle), an observed BLE route is reconnected, and otherwise the
        // backend service refreshes its liquid-cooling status.
        var route = EnsureWaterCoolerRouting();
        if (route?.IsBleRoute == true)
        {
            route.Disconnect();
            RefreshLiquidCoolingUi();
            StatusText.Text = WpfStrings.LiquidBleDisconnected;
            // A disconnect is reported as success without waiting for any device reply.
            return true;
        }
        if (route?.IsObservedBle == true)
        {
            // The button is disabled during the reconnect and re-enabled in finally, so repeated
            // clicks cannot start overlapping attempts.
            LiquidStatusButton.IsEnabled = false;
            try
            {
                var ok = await route.ReconnectAsync();
                RefreshLiquidCoolingUi();
                StatusText.Text = ok ? WpfStrings.LiquidConnected : WpfStrings.LiquidDisconnected;
                return ok;
            }
            finally
            {
                LiquidStatusButton.IsEnabled = true;
            }
        }
        // Without a backend service there is nothing to refresh, so the user is told and the
        // method returns false.
        if (_backendProbe?.Service is null)
        {
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_51;
            return false;
        }
        try
        {
            LiquidStatusButton.IsEnabled = false;
            await _backendProbe.Service.RefreshLiquidCoolingStatus();
            RefreshLiquidCoolingUi();
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_52;
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_53 + ex.Message;
            return false;
        }
        finally
        {
            LiquidStatusButton.IsEnabled = true;
        }
    }

    /// <summary>水泵 ComboBox 变更 → 写入水冷水泵档位（GCU/BLE）。</summary>
    private async void LiquidPump_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores changes made by RefreshLiquidCoolingUi while _syncingLiquid is set.
        if (_syncingLiquid || LiquidPumpCombo.SelectedItem is not System.Windows.Controls.ComboBoxItem item) return;
        var route = EnsureWaterCoolerRouting();
        // Only GCU and BLE routes accept pump writes; any other route, or no route, does nothing.
        if (route is null || (!route.IsGcuRoute && !route.IsBleRoute)) return;
        // A tag that is not an integer is sent as -1.
        var profile = int.TryParse(item.Tag as string, out var p) ? p : -1;
        var ok = await route.SetPumpAsync(profile);
        StatusText.Text = ok ? WpfStrings.LiquidPumpSent : WpfStrings.LiquidPumpFailed;
    }

    /// <summary>风扇 ComboBox 变更 → 写入水冷风扇档位/曲线（GCU/BLE）。</summary>
    private async void LiquidFan_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_syncingLiquid || LiquidFanCombo.SelectedItem is not System.Windows.Controls.ComboBoxItem item) return;
        var tag = item.Tag as string ?? "";
        // The "curve" item opens the curve dialog instead of sending a fixed fan profile; the
        // comparison is case-insensitive, like SelectComboByString.
        if (string.Equals(tag, "curve", StringComparison.OrdinalIgnoreCase))
        {
            // 曲线档直接打开曲线对话框
            LiquidCurve_Click(sender, e);
            return;
        }
        var route = EnsureWaterCoolerRouting();
        if (route is null || (!route.IsGcuRoute && !route.IsBleRoute)) return;
        // As with the pump, a tag that is not an integer is sent as -1.
        var profile = int.TryParse(tag, out var p) ? p : -1;
        var ok = await route.SetFanAsync(profile);
        StatusText.Text = ok ? WpfStrings.LiquidFanSent : WpfStrings.LiquidFanFailed;
    }

    private void LiquidCurve_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The route is passed as returned and may be null; ShowDialog blocks until the window
        // closes, and the panel is then refreshed to show any change.
        var curveWindow = new WaterCoolerCurveWindow(EnsureWaterCoolerRouting()) { Owner = this };
        curveWindow.ShowDialog();
        RefreshLiquidCoolingUi();
    }

    private void LiquidPair_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var pw = new WaterCoolerPairingWindow(EnsureWaterCoolerRouting()) { Owner = this };
        pw.ShowDialog();
        RefreshLiquidCoolingUi();
    }

    internal void WideOpenLiquidPairing()
    {
        var pw = new WaterCoolerPairingWindow(EnsureWaterCoolerRouting()) { Owner = this };
        pw.ShowDialog();
        RefreshLiquidCoolingUi();
        // The wide window, if one exists, is refreshed too, so both views show the pairing result.
        _wideWindow?.RefreshLiquidCooling();
    }

    /// <summary>性能配置折叠面板已构建过。</summary>
    private bool _perfConfigBuilt;

    /// <summary>初始化"性能配置"折叠面板：每个模式的 ComboBox 写入当前 ModeSettings 配置数。</summary>
    private void InitPerfConfigRow()
    {
        // Built only once; later calls return, so the item count is fixed by
        // ModeSettings.ProfileCount at first use.
        if (_perfConfigBuilt) return;
        _perfConfigBuilt = true;
        // At least one item is created even when ProfileCount is zero or negative.
        var profileCount = Math.Max(1, ModeSettings.ProfileCount);
        var groups = new[] { PerfConfigSilentCombo, PerfConfigBalancedCombo, PerfConfigTurboCombo };
        _syncingPerfConfig = true;
        foreach (var combo in groups)
        {
            combo.Items.Clear();
            for (var i = 1; i <= profileCount; i++)
            {
                // The label is 1-based and the Tag is 0-based: with three profiles the tags are
                // "0", "1", "2". Selection handling uses SelectedIndex, which equals the tag
                // value.
                combo.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = WpfStrings.OriginalStyleWindow_xaml_Content_3 + i,
                    Tag = (i - 1).ToString()
                });
            }
        }
        _syncingPerfConfig = false;
    }

    /// <summary>根据当前模式和 GroupBox 可见性同步折叠面板可见性。</summary>
    private void RefreshPerfConfigVisibility(int currentMode)
    {
        // The row is shown only on a connected GCU 3.0 variant that is not in the NucUmi family,
        // and only for modes 0 to 2.
        var hasProfileMode = WpfBackend.MachineGcuConnected && WpfBackend.IsGcu30Variant
                             && !WpfBackend.MachineIsNucUmiFamily
                             && currentMode >= 0 && currentMode <= 2;
        // Each group mirrors the visibility of its mode button, so a hidden mode gets no config
        // group.
        PerfConfigSilentGroup.Visibility = SilentModeButton.Visibility;
        PerfConfigBalancedGroup.Visibility = BalancedModeButton.Visibility;
        PerfConfigTurboGroup.Visibility = TurboModeButton.Visibility;
        var anyVisible = PerfConfigSilentGroup.Visibility == System.Windows.Visibility.Visible
                         || PerfConfigBalancedGroup.Visibility == System.Windows.Visibility.Visible
                         || PerfConfigTurboGroup.Visibility == System.Windows.Visibility.Visible;
        // The row, panel and edit button share one visibility, which needs both the profile
        // condition and at least one visible group.
        PerfConfigRow.Visibility = hasProfileMode && anyVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PerfConfigPanel.Visibility = PerfConfigRow.Visibility;
        PerfConfigEditButton.Visibility = PerfConfigRow.Visibility;
    }

    /// <summary>从 ModeSettings 同步折叠面板 ComboBox 选中项（不触发 SR 写回）。</summary>
    private void RefreshPerfConfigSelections()
    {
        try
        {
            // Maps each combo to the mode number used by ModeSettings: silent is 2, balanced is 0,
            // turbo is 1.
            var pairs = new (System.Windows.Controls.ComboBox Combo, int Mode)[]
            {
                (PerfConfigSilentCombo, 2),
                (PerfConfigBalancedCombo, 0),
                (PerfConfigTurboCombo, 1)
            };
            _syncingPerfConfig = true;
            foreach (var (combo, mode) in pairs)
            {
                var cfg = ModeSettings.GetProfile(mode);
                // Clamps the stored profile to the item range; a stored 5 with three items selects
                // index 2, and an empty combo gets index 0.
                combo.SelectedIndex = Math.Clamp(cfg, 0, Math.Max(0, combo.Items.Count - 1));
            }
            _syncingPerfConfig = false;
        }
        catch
        {
            // Resets the guard on failure so that later user changes are not ignored.
            _syncingPerfConfig = false;
        }
    }

    /// <summary>性能配置变更 → 写 ModeSettings 持久化 + 热生效：若该模式正是当前所处，立即重发档位一次并刷新 UI。</summary>
    private async void PerfConfig_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The mode number comes from the combo's own Tag, which must be an integer string; a
        // cleared selection (-1) is ignored.
        if (_syncingPerfConfig || sender is not System.Windows.Controls.ComboBox combo
            || combo.Tag is not string tag
            || !int.TryParse(tag, out var visualMode)
            || combo.SelectedIndex < 0)
        {
            return;
        }
        // The profile index is persisted before anything is re-applied.
        ModeSettings.SetProfile(visualMode, combo.SelectedIndex);

        // Selections are re-synced before and after the mode switch, so the combos reflect
        // ModeSettings whatever SwitchModeAsync changes.
        RefreshPerfConfigSelections();
        // The mode is re-sent only when the service reports the edited mode as current; editing
        // another mode just saves the setting.
        if (_backendProbe != null && _backendProbe.Service?.CurrentMode == visualMode)
        {
            // 若该模式正在生效，立即重发对应档位一次，让新配置立刻生效。
            await SwitchModeAsync(visualMode, null);
        }
        RefreshPerfConfigSelections();
        StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_54 + combo.SelectedIndex + WpfStrings.ModeSeparatorSuffix + visualMode + WpfStrings.ClosingParen;
    }

    /// <summary>"编辑固件"按钮 → 打开当前模式的配置档位编辑。</summary>
    private void PerfConfigEdit_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            if (_backendProbe is null)
            {
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_55;
                return;
            }

            // The backend is attached before the current mode is read and the editor is opened.
            WpfBackend.Attach(_backendProbe.Hw, _backendProbe.Service);
            // Uses mode 0 when no service is available.
            var mode = _backendProbe.Service?.CurrentMode ?? 0;
            var configIndex = ModeSettings.GetProfile(mode);
            // A visible editor is reused; otherwise a new one replaces the stored reference.
            if (_customModeWindow is null || !_customModeWindow.IsVisible)
            {
                var editWindow = new CustomModeWindow(null) { Owner = this };
                editWindow.Closed += (_, _) =>
                {
                    // Clears the field only if it still refers to this window, so closing an older
                    // window does not drop a newer one.
                    if (ReferenceEquals(_customModeWindow, editWindow)) _customModeWindow = null;
                };
                _customModeWindow = editWindow;
            }
            // Theme and firmware binding are applied on every click, including when an existing
            // window is reused.
            _customModeWindow.SetDark(_dark);
            _customModeWindow.BindFirmwareProfile(mode, configIndex);
            _customModeWindow.Show();
            _customModeWindow.Activate();
        }
        catch (Exception ex)
        {
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_56 + ex.Message;
        }
    }

    /// <summary>"自定义模式"按钮右键一次 → 打开自定义 GCU 模式弹窗。</summary>
    private async void CustomModeButton_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Marks the right-click handled so that it is not routed further.
        e.Handled = true;
        await OpenCustomModeFormAsync(false);
    }

    /// <summary>
    /// Chooses the custom mode to edit. On the EC-local route the order is: saved id if custom, the
    /// active id if it starts with "custom", the first custom mode, then "custom1". Otherwise the
    /// order is: the displayed mode if custom, the saved id, the first custom mode, and finally the
    /// active mode id, which need not be custom.
    /// </summary>
    private string ResolveCustomModeId()
    {
        var saved = AppConfig.GetString("customwin_last_mode", null);
        if (IsEcLocalRoute)
        {
            if (IsCustomId(saved))
            {
                return saved!;
            }
            var active = ModeSettings.ActiveModeId;
            if (active?.StartsWith("custom", StringComparison.OrdinalIgnoreCase) == true)
            {
                return active;
            }
            return ModeSettings.Modes.FirstOrDefault(m => m.IsCustom)?.Id ?? "custom1";
        }

        var service = PerfModeService.Instance;
        if (service is not null)
        {
            var currentId = service.DisplayedModeId;
            foreach (var mode in service.Modes)
            {
                if (mode.IsCustom && string.Equals(mode.Id, currentId, StringComparison.Ordinal))
                {
                    return mode.Id;
                }
            }
            if (IsCustomId(saved))
            {
                return saved!;
            }
            foreach (var mode in service.Modes)
            {
                if (mode.IsCustom)
                {
                    return mode.Id;
                }
            }
        }
        return ModeSettings.ActiveModeId;
    }

    private async Task OpenCustomModeFormAsync(bool switchMode)
    {
        try
        {
            if (_backendProbe is null)
            {
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_57;
                return;
            }

            WpfBackend.Attach(_backendProbe.Hw, _backendProbe.Service);
            var customId = ResolveCustomModeId();
            if (_customModeWindow is null)
            {
                _customModeWindow = new CustomModeWindow(customId) { Owner = this };
                _customModeWindow.SetDark(_dark);
                // Here the field is cleared unconditionally when this window closes.
                _customModeWindow.Closed += (_, _) => _customModeWindow = null;
            }
            if (!_customModeWindow.IsVisible)
            {
                _customModeWindow.Show();
            }
            _customModeWindow.Activate();
            // Device limits are refreshed after the window is shown, each time it is opened.
            _customModeWindow.RefreshDeviceLimits();
            // Remembers which custom mode the window was opened for.
            _customWindowModeId = customId;

            if (switchMode)
            {
                // When switching fails, the window is bound to the mode actually in effect: on the
                // EC route the requested id, otherwise the displayed mode or the active mode id.
                if (!await _customModeWindow.SelectModeAsync(customId))
                {
                    var currentId = _backendRoute == BackendRoute.Ec
                        ? customId
                        : PerfModeService.Instance?.DisplayedModeId ?? ModeSettings.ActiveModeId;
                    _customModeWindow.BindMode(currentId);
                }
            }
            else
            {
                _customModeWindow.BindMode(customId);
            }
        }
        catch (Exception ex)
        {
            // The full exception is logged, while the status bar shows only its message.
            Logger.WriteError("[custom-open] 打开自定义模式失败：" + ex);
            StatusText.Text = WpfStrings.MainWindow_xaml_Text_20 + ex.Message;
        }
    }
}
