/*
 * Builds and maintains the window's quick-tile row, the collapsible section headers and the
 * grouped "more switches" panel, and formats the power-source headline. Tiles come from the saved
 * key list or a picker dialog, and RebuildQuickTiles regenerates them in front of CustomTile. It
 * then refreshes their checked state from _backendProbe and saves the key order to AppConfig. The
 * more-switches panel is built once from the switches the backend supports, and rebuilt only when
 * gcuosd or copilot support appears later. Each switch click, sleep-scope change or rebuild ends
 * by recounting the checked boxes into the on/total summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CalleVel;
using System.Windows.Controls.Primitives;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;
public partial class OriginalStyleWindow
{
    // ---------------------------------------------------------------- quick row
    private void UpdateQuickTileStates()
    {
        // Returns quietly when called before the probe or grid exist. Children without a string
        // Tag are skipped, so only key-tagged tiles are refreshed.
        if (_backendProbe == null || QuickTileGrid == null) return;
        foreach (var child in QuickTileGrid.Children)
            if (child is ToggleButton tile && tile.Tag is string key)
                UpdateQuickTile(tile, key, _backendProbe);
    }

    /// <summary>
    /// Reads the backend state for one key and writes it to the tile. This runs after every
    /// rebuild, so it overwrites the uninverted IsChecked that RebuildQuickTiles assigns first.
    /// </summary>
    private static void UpdateQuickTile(ToggleButton tile, string key, BackendProbe probe)
    {
        bool raw = probe.QuickState(key);
        // micmute is the one inverted quick switch.
        tile.IsChecked = key == "micmute" ? !raw : raw;
    }

    /// <summary>
    /// Opens the tile picker with the supported catalog entries, sorted so that tiles already shown
    /// come first, in their on-screen order.
    /// </summary>
    private void CustomTile_Click(object sender, RoutedEventArgs e)
    {
        // Pass the current visible order first, then append the rest of the catalog.
        var currentOrder = new List<string>();
        // Snapshot of the visible tile keys, used only to sort the choices below.
        foreach (var child in QuickTileGrid.Children)
            if (child is ToggleButton tile && tile.Tag is string key) currentOrder.Add(key);
        var choices = new List<QuickChoice>();
        foreach (var (key, fallback, glyph) in QuickTileCatalog)
        {
            // When no probe exists yet, every catalog entry is offered; otherwise unsupported keys
            // are left out of the picker.
            if (_backendProbe != null && !_backendProbe.SupportsQuick(key)) continue;
            choices.Add(new QuickChoice(key, QuickSwitchService.Label(key, fallback), glyph, HasQuickTile(key)));
        }
        // OrderBy is a stable sort, so catalog entries that are not shown all share int.MaxValue
        // and keep their catalog order. Example: shown [wifi, bt], catalog [bt, fnkey, wifi] gives
        // [wifi, bt, fnkey].
        choices = choices.OrderBy(c =>
        {
            int idx = currentOrder.IndexOf(c.Key);
            return idx < 0 ? int.MaxValue : idx;
        }).ToList();
        // With nothing to offer, a status message is shown instead of an empty dialog.
        if (choices.Count == 0)
        {
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_43;
            return;
        }
        var picker = new QuickTilePickerWindow(choices, 5) { Owner = this };
        // Cancelling or closing the picker leaves the row and the saved config unchanged.
        if (picker.ShowDialog() != true) return;
        RebuildQuickTiles(picker.SelectedChoices);
    }

    /// <summary>
    /// Matches tile tags case-insensitively, so "WiFi" and "wifi" count as the same tile.
    /// </summary>
    private bool HasQuickTile(string key)
    {
        foreach (var child in QuickTileGrid.Children)
            if (child is ToggleButton tile && tile.Tag is string key2 && string.Equals(key2, key, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Replaces every tile except CustomTile with one button per selected choice, in list order.
    /// When persist is false (the startup restore), the config and the status text are left
    /// untouched.
    /// </summary>
    private void RebuildQuickTiles(IReadOnlyList<QuickChoice> selected, bool persist = true)
    {
        // The loop runs backwards so that RemoveAt does not shift the indexes still to be visited.
        // CustomTile is kept so new tiles can be placed in front of it.
        for (int i = QuickTileGrid.Children.Count - 1; i >= 0; i--)
            if (!ReferenceEquals(QuickTileGrid.Children[i], CustomTile))
                QuickTileGrid.Children.RemoveAt(i);

        foreach (var choice in selected)
        {
            var button = new ToggleButton();
            button.Style = (Style)FindResource("Tile");
            button.Tag = choice.Key;
            button.ToolTip = QuickSwitchService.Tooltip(choice.Key);
            // A provisional state only. UpdateQuickTileStates below re-reads it and applies the
            // micmute inversion.
            button.IsChecked = _backendProbe?.QuickState(choice.Key) ?? false;
            button.Click += QuickTile_Click;

            var panel = new StackPanel();
            var icon = CreateQuickTileIcon(choice.Key, choice.Glyph);
            var text = new TextBlock
            {
                Text = choice.Label,
                FontSize = selected.Count >= 5 || choice.Label.Length > 4 ? 10 : 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                ToolTip = choice.Label,
                Margin = new Thickness(0, 2, 0, 0)
            };
            // A resource reference rather than a fixed brush, so the label follows a change of the
            // TextBrush resource.
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            panel.Children.Add(icon);
            panel.Children.Add(text);
            button.Content = panel;

            // CustomTile's index is looked up again on each pass, because every insert pushes it
            // one place right. This keeps it last and the new tiles in selection order.
            int customIndex = QuickTileGrid.Children.IndexOf(CustomTile);
            QuickTileGrid.Children.Insert(customIndex, button);
        }

        // Counts CustomTile as a column too, so three chosen tiles give four columns. Math.Max
        // keeps at least one column.
        QuickTileGrid.Columns = Math.Max(1, QuickTileGrid.Children.Count);
        UpdateQuickTileStates();
        if (persist)
        {
            SaveQuickTileKeys(selected.Select(c => c.Key).ToList());
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_44;
        }
    }

    private static FrameworkElement CreateQuickTileIcon(string key, string glyph)
        => QuickIconFactory.Create(key, glyph);

    // ---------------------------------------------------------------- segmented highlights

    private void RefreshSegmentHighlights()
    {
        // Only the first checked mode button gets UpdateModeBorders.
        foreach (var child in ModeGrid.Children)
            if (child is ToggleButton tb && tb.IsChecked == true) { UpdateModeBorders(tb); break; }
        HighlightChecked(GpuEcoButton, GpuHybridButton, GpuDirectButton);
        HighlightMiniRefresh();
        HighlightChecked(BatteryLongButton, BatteryBalancedButton, BatteryWorkButton);
    }

    /// <summary>
    /// Clears the segment borders of the first button's parent panel, then highlights the first
    /// checked button. If none is checked, all borders stay cleared. Only the first button's parent
    /// is cleared, so the buttons are expected to share one panel.
    /// </summary>
    private static void HighlightChecked(params ToggleButton[] buttons)
    {
        if (buttons.Length > 0 && buttons[0].Parent is Panel parentPanel)
            ClearSegmentBorders(parentPanel);
        foreach (var tb in buttons)
        {
            if (tb.IsChecked == true) { HighlightSegment(tb); break; }
        }
    }

    private void ApplyMoreSectionState()
    {
        // Applies the saved open flag to the more-switches panel and its arrow glyph.
        bool open = AppConfig.Is(MoreOpenConfigKey);
        MoreGroupsPanel.Visibility = open ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        MoreArrow.Text = open ? "▾" : "▸";
    }

    private void ApplySectionCollapseStates()
    {
        // Default: both sections open.
        bool lightingOpen = !AppConfig.Exists(LightingOpenConfigKey) || AppConfig.Is(LightingOpenConfigKey);
        // A missing key counts as open; only a stored false value collapses the section.
        bool liquidOpen = !AppConfig.Exists(LiquidOpenConfigKey) || AppConfig.Is(LiquidOpenConfigKey);
        SetSectionExpanded(LightingBody, LightingArrow, lightingOpen);
        SetSectionExpanded(LiquidBody, LiquidArrow, liquidOpen);
    }

    private static void SetSectionExpanded(System.Windows.Controls.StackPanel body, System.Windows.Controls.TextBlock arrow, bool expanded)
    {
        body.Visibility = expanded ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        arrow.Text = expanded ? "▾" : "▸";
    }

    /// <summary>
    /// Flips a section, then stores and flushes its new open state under the given config key.
    /// </summary>
    private void ToggleSection(System.Windows.Controls.StackPanel body, System.Windows.Controls.TextBlock arrow, string key)
    {
        bool opening = body.Visibility != System.Windows.Visibility.Visible;
        SetSectionExpanded(body, arrow, opening);
        CalleVel.AppConfig.Set(key, opening ? 1 : 0);
        CalleVel.AppConfig.Flush();
    }

    private void LightingHeader_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicks that FindAncestor traces to a Button inside the header are ignored, so that
        // button's own action does not also toggle the section.
        if (FindAncestor<System.Windows.Controls.Button>(e.OriginalSource as DependencyObject) != null) return;
        ToggleSection(LightingBody, LightingArrow, LightingOpenConfigKey);
    }

    private void LiquidHeader_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<System.Windows.Controls.Button>(e.OriginalSource as DependencyObject) != null) return;
        // Read before ToggleSection, because ToggleSection flips the visibility this test depends
        // on.
        bool opening = LiquidBody.Visibility != System.Windows.Visibility.Visible;
        ToggleSection(LiquidBody, LiquidArrow, LiquidOpenConfigKey);
        // Posted at Background priority, so the refresh runs after the dispatcher's
        // higher-priority work, such as the layout of the newly visible body.
        if (opening)
            Dispatcher.BeginInvoke(new Action(RefreshLiquidCoolingUi), DispatcherPriority.Background);
    }

    /// <summary>
    /// Expand/collapse the more-switches groups (default collapsed). Keeps the card compact.
    /// </summary>
    private void MoreHeader_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Same toggle as ToggleSection, but the new state is stored without a Flush call.
        bool opening = MoreGroupsPanel.Visibility != System.Windows.Visibility.Visible;
        MoreGroupsPanel.Visibility = opening ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        MoreArrow.Text = opening ? "▾" : "▸";
        CalleVel.AppConfig.Set(MoreOpenConfigKey, opening ? 1 : 0);
    }

    // ---------------- quick-tile persistence ----------------

    /// <summary>Restore the user's pinned tile order from config (supports up to 6 tiles).</summary>
    private void ApplySavedQuickTiles()
    {
        // A null result means the key was never saved; that case falls back to
        // DefaultQuickTileKeys.
        string? saved = AppConfig.GetString(QuickTilesConfigKey, null);
        List<string> keys;
        if (saved == null)
        {
            keys = DefaultQuickTileKeys.ToList();
        }
        else
        {
            // "-" is the explicit "no tiles" marker (distinct from missing key = default).
            if (saved.Trim() == "-")
                keys = new List<string>();
            else
                keys = saved.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        // winkey is appended whenever it is absent, so even the "-" marker restores a winkey tile
        // when it is in the catalog.
        if (!keys.Any(k => string.Equals(k, "winkey", StringComparison.OrdinalIgnoreCase)))
            keys.Add("winkey");

        // Map keys back to catalog entries, cap at 6, preserving saved order.
        var chosen = new List<QuickChoice>();
        // Keys not found in the catalog are dropped, and the catalog's spelling of a key replaces
        // the saved one. A key saved twice produces two tiles. Once six are chosen, the rest are
        // ignored.
        foreach (var k in keys)
        {
            if (chosen.Count >= 6) break;
            foreach (var (key, fallback, glyph) in QuickTileCatalog)
            {
                if (string.Equals(key, k, StringComparison.OrdinalIgnoreCase))
                {
                    chosen.Add(new QuickChoice(key, QuickSwitchService.Label(key, fallback), glyph, true));
                    break;
                }
            }
        }
        // persist is false, so restoring at startup does not rewrite the saved value.
        RebuildQuickTiles(chosen, persist: false);
    }

    private static void SaveQuickTileKeys(IReadOnlyList<string> keys)
    {
        // Explicit "-" token so an empty list survives the next startup instead of
        // falling back to the hard-coded default tiles.
        if (keys.Count == 0)
        {
            AppConfig.Set(QuickTilesConfigKey, "-");
            return;
        }
        AppConfig.Set(QuickTilesConfigKey, string.Join(",", keys));
    }

    /// <summary>Persist the current visible tile order (after a drag-reorder).</summary>
    private void SaveCurrentQuickTileOrder()
    {
        // Reads the keys straight from the tagged tiles in their current visual order.
        var keys = new List<string>();
        foreach (var child in QuickTileGrid.Children)
            if (child is ToggleButton tb && tb.Tag is string key) keys.Add(key);
        SaveQuickTileKeys(keys);
    }

    // ---------------- 更多开关 (all other quick switches) ----------------

    private void BuildMoreSwitches()
    {
        // Returns if called before the panel or the probe exist.
        if (MoreGroupsPanel is null || _backendProbe == null) return;
        // gcuosd and copilot support can be reported after a first build. These flags, compared
        // with the _moreSwitchesHas* fields, decide whether an existing panel must be rebuilt.
        bool needGcuRebuild = _services?.QuickSwitches.Supports("gcuosd") ?? false;
        bool needCopilotRebuild = _services?.QuickSwitches.Supports("copilot") ?? false;
        // Skips the rebuild when the panel already has content and lacks neither switch now
        // reported as supported. Example: a first build without gcuosd, followed by support
        // arriving, clears the panel and builds it again.
        if (MoreGroupsPanel.Children.Count > 0
            && (!needGcuRebuild || _moreSwitchesHasGcuOsd)
            && (!needCopilotRebuild || _moreSwitchesHasCopilot))
            return;
        if (MoreGroupsPanel.Children.Count > 0)
            MoreGroupsPanel.Children.Clear();

        // Groups with their member switch keys. The "睡眠" group header also
        // carries an AC/DC scope switch, built specially below.
        (string Title, (string Key, string Label)[] Items)[] groups =
        {
            (WpfStrings.QuickGroupInput, new[] { ("touchpad", QuickSwitchService.Label("touchpad", "触摸板")), ("wifi", "WiFi"), ("bt", QuickSwitchService.Label("bt", "蓝牙")), ("webcam", QuickSwitchService.Label("webcam", "摄像头")), ("micmute", QuickSwitchService.Label("micmute", "麦克风")), ("numpad", QuickSwitchService.Label("numpad", "小键盘锁")), ("touchpadtoggle", QuickSwitchService.Label("touchpadtoggle", "触摸板切换键")) }),
            (WpfStrings.QuickGroupKeyboard, new[] { ("winkey", QuickSwitchService.Label("winkey", "禁用Win键")), ("fnkey", QuickSwitchService.Label("fnkey", "Fn键锁")), ("capslock", QuickSwitchService.Label("capslock", "大小写锁定")), ("osd", QuickSwitchService.Label("osd", "OSD提示")), ("gcuosd", QuickSwitchService.Label("gcuosd", "GCU-OSD")), ("copilot", QuickSwitchService.Label("copilot", "Copilot键锁")) }),
            (WpfStrings.QuickGroupPower, new[] { ("usb", QuickSwitchService.Label("usb", "关机USB供电")), ("acrecovery", QuickSwitchService.Label("acrecovery", "来电自启")), ("highperf", QuickSwitchService.Label("highperf", "高性能电源")), ("apuboost", QuickSwitchService.Label("apuboost", WpfStrings.QuickApuBoost)), ("fanboost", QuickSwitchService.Label("fanboost", "风扇强冷")), ("deepsleep", QuickSwitchService.Label("deepsleep", "深度睡眠")), ("gamewhitelist", QuickSwitchService.Label("gamewhitelist", "游戏白名单")), ("cpuadvperf", QuickSwitchService.Label("cpuadvperf", "解锁BIOS菜单")), ("transparency", QuickSwitchService.Label("transparency", "系统透明效果")), ("darktheme", QuickSwitchService.Label("darktheme", "系统深色主题")), ("monitoroff", QuickSwitchService.Label("monitoroff", "息屏（不睡眠）")), ("winupdate", QuickSwitchService.Label("winupdate", "禁用Win更新")) }),
            (WpfStrings.QuickGroupSleep, new[] { ("sleepnetoff", QuickSwitchService.Label("sleepnetoff", "待机断开网络")), ("sleepaway", QuickSwitchService.Label("sleepaway", "封杀离开模式")), ("sleepsysreq", QuickSwitchService.Label("sleepsysreq", "忽略系统策略")), ("sleeprtcwake", QuickSwitchService.Label("sleeprtcwake", "禁用RTC唤醒")), ("sleepdeep", QuickSwitchService.Label("sleepdeep", "ACPI深度睡眠")), ("sleephibernate", QuickSwitchService.Label("sleephibernate", "30分钟转休眠")) })
        };
        // A group with no supported switches is omitted entirely, header included.
        foreach (var (title, items) in groups)
        {
            var toggles = new List<CheckBox>();
            foreach (var (key, label) in items)
            {
                // Support is taken from _services when it exists, otherwise from the probe.
                if (!(_services != null ? _services.QuickSwitches.Supports(key) : _backendProbe.SupportsQuick(key))) continue;
                // Records that these switches made it into the panel; the early-return test above
                // reads these flags.
                if (string.Equals(key, "gcuosd", StringComparison.OrdinalIgnoreCase)) _moreSwitchesHasGcuOsd = true;
                if (string.Equals(key, "copilot", StringComparison.OrdinalIgnoreCase)) _moreSwitchesHasCopilot = true;
                toggles.Add(new CheckBox { Content = QuickSwitchService.Label(key, label), Style = (Style)FindResource("RowSwitch"), Tag = key, ToolTip = QuickSwitchService.Tooltip(key), IsChecked = _backendProbe.QuickState(key), Margin = new Thickness(0, 1, 4, 1), FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            }
            if (toggles.Count == 0) continue;

            // Matched by equality with the resource string, so only the sleep group gets the scope
            // header row.
            if (title == WpfStrings.QuickGroupSleep)
            {
                // 睡眠 group header with an AC/DC scope switch for the sleep switches.
                var row = new Grid { Margin = new Thickness(0, 8, 0, 2) };
                row.Children.Add(new TextBlock { Text = QuickSwitchService.GroupTitle(title), Style = (Style)FindResource("MutedText"), FontSize = 10 });
                var scopePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                // The stored scope defaults to 1, which selects the first (AC) button.
                bool scopeAc = AppConfig.Get("sleep_scope_ac", 1) != 0; // default 插电
                var acBtn = new ToggleButton { Content = "插电", Style = (Style)FindResource("SmallSegment"), IsChecked = scopeAc, Tag = "ac", Margin = new Thickness(0, 0, 4, 0), Height = 24, FontSize = 11 };
                var dcBtn = new ToggleButton { Content = "离电", Style = (Style)FindResource("SmallSegment"), IsChecked = !scopeAc, Tag = "dc", Height = 24, FontSize = 11 };
                acBtn.Click += SleepScope_Click;
                dcBtn.Click += SleepScope_Click;
                scopePanel.Children.Add(acBtn);
                scopePanel.Children.Add(dcBtn);
                row.Children.Add(scopePanel);
                MoreGroupsPanel.Children.Add(row);
            }
            else
            {
                MoreGroupsPanel.Children.Add(new TextBlock { Text = QuickSwitchService.GroupTitle(title), Style = (Style)FindResource("MutedText"), FontSize = 10, Margin = new Thickness(0, 8, 0, 2) });
            }
            // Three switches per row.
            var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 0) };
            foreach (var t in toggles) { t.Click += MoreSwitch_Click; grid.Children.Add(t); }
            MoreGroupsPanel.Children.Add(grid);
        }
        UpdateMoreSwitchCount();
    }

    /// <summary>AC/DC scope switch next to 睡眠: stores the chosen scope and
    /// re-reads every sleep switch for it.</summary>
    private void SleepScope_Click(object sender, RoutedEventArgs e)
    {
        // Only handles scope buttons that sit inside a StackPanel. The clicked button is forced
        // checked and its sibling unchecked, so clicking the already-active button leaves it on
        // instead of toggling it off.
        if (sender is not ToggleButton clicked || clicked.Parent is not StackPanel panel) return;
        foreach (var child in panel.Children)
            if (child is ToggleButton tb) tb.IsChecked = ReferenceEquals(tb, clicked);
        bool ac = string.Equals(clicked.Tag as string, "ac", StringComparison.OrdinalIgnoreCase);
        CalleVel.AppConfig.Set("sleep_scope_ac", ac ? 1 : 0);
        CalleVel.AppConfig.Flush();
        // Runs before the re-reads below, so QuickState is queried after the new scope has been
        // stored.
        _backendProbe?.InvalidateQuickState(null);
        Logger.WriteLine($"[sleep-scope] 范围={(ac ? "插电" : "离电")} ⇒ 立即重读 6 项睡眠开关状态");
        // All sleep switches follow the new scope, so re-read each of them.
        if (MoreGroupsPanel is not null)
        {
            // Refreshes every check box whose key starts with "sleep", which matches all the sleep
            // group's keys.
            foreach (var cb in EnumerateCheckBoxes(MoreGroupsPanel))
            {
                var k = cb.Tag as string;
                if (k != null && k.StartsWith("sleep", StringComparison.OrdinalIgnoreCase) && _backendProbe != null)
                    cb.IsChecked = _backendProbe.QuickState(k);
            }
        }
        StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_45 + (clicked.Content);
    }

    private async void MoreSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox box || box.Tag is not string key || _backendProbe == null) return;
        // WPF has already flipped IsChecked before Click fires, so the box's value is the
        // requested new state.
        bool ok = await DashboardCommands.SetQuickAsync(key, box.IsChecked == true);
        // On failure the box is flipped back to its state before the click.
        if (!ok) box.IsChecked = !(box.IsChecked == true); // roll back on failure
        string label = QuickSwitchService.DisplayLabel(key);
        StatusText.Text = ok ? WpfStrings.SwitchedPrefix + label : WpfStrings.SwitchFailedPrefix + label;
        // Recounted after both success and rollback.
        UpdateMoreSwitchCount();
    }

    /// <summary>Keep the on/total summary of the more switches current (call after any switch change).</summary>
    private void UpdateMoreSwitchCount()
    {
        // Counts every check box under the more-switches panel and formats them as on/total.
        // Example: two checked out of seven passes (2, 7) to QuickMoreSummaryFormat.
        if (MoreSwitchCount is null || MoreGroupsPanel is null) return;
        int on = 0, total = 0;
        foreach (var child in EnumerateCheckBoxes(MoreGroupsPanel))
        {
            if (child is not CheckBox cb) continue;
            total++;
            if (cb.IsChecked == true) on++;
        }
        MoreSwitchCount.Text = string.Format(WpfStrings.QuickMoreSummaryFormat, on, total);
    }

    /// <summary>
    /// Depth-first walk of the visual tree under root, yielding check boxes in tree order and also
    /// searching inside them. It finds only elements whose visuals already exist.
    /// </summary>
    private static IEnumerable<CheckBox> EnumerateCheckBoxes(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is CheckBox box) yield return box;
            foreach (var nested in EnumerateCheckBoxes(child))
                yield return nested;
        }
    }

    /// <summary>Power-source headline: battery, or the backend's external-power headline.</summary>
    private static string FormatPowerSource(bool acOnline)
    {
        // Without AC power this always returns the battery text, and the backend is not queried.
        if (!acOnline) return WpfStrings.OverlayBatteryPower;
        try
        {
            // On these machines the generic external-power text is used instead of asking the
            // backend.
            if (WpfBackend.MachineIsObtaza)
                return WpfStrings.OverlayExternalPower;
            var headline = WpfBackend.ResolvePowerSourceHeadline(acOnline);
            if (headline != null)
                return headline;
        }
        catch { }
        // Reached when the backend returns null or throws; exceptions are swallowed so a headline
        // is always returned.
        return WpfStrings.OverlayExternalPower;
    }
}
