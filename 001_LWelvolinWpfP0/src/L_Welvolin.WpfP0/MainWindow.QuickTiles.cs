/*
 * Builds and drives the home window's segmented mode buttons, GPU and refresh-rate buttons, the
 * quick-tile row and the grouped "more switches" panel. Each control carries its command in Tag (a
 * number or a switch key), and the click handlers pass it to _owner and write the result to
 * StatusText. The Build methods clear and recreate their controls from _owner's lists and record
 * them in _quickTileButtons and _moreSwitchTiles. The Refresh methods later re-read those lists
 * and update only the recorded controls, so a Build must run before its Refresh has anything to
 * update.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using L_Welvolin.WpfP0.Pages;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel;

namespace L_Welvolin.WpfP0
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Adds or removes the extra HomePerf极致 segment and keeps the field in step with the visual
        /// tree. It only acts when the requested visibility differs from whether the field is set,
        /// so repeated calls with the same value do nothing.
        /// </summary>
        private void EnsureWideExtremeButton(bool visible)
        {
            if (visible && HomePerf极致 == null)
            {
                // The clone can only be placed next to HomePerf狂暴, so if that button is not inside
                // a Panel nothing is created and the field stays null.
                if (HomePerf狂暴.Parent is Panel wideContainer)
                {
                    // The Style falls back to the window-level "SegmentButton" when _homeView is
                    // null or lacks "HomePerfSegment". The Tag "5" is what Mode_Click would parse,
                    // but that handler routes this button by identity rather than by Tag.
                    var wideClone = new ToggleButton
                    {
                        Content = WpfStrings.NucExtremeTurbo,
                        Tag = "5",
                        Style = _homeView?.TryFindResource("HomePerfSegment") as Style
                                ?? (Style)FindResource("SegmentButton")
                    };
                    wideClone.Click += Mode_Click;
                    // The clone goes directly after HomePerf狂暴. If IndexOf returns -1 it is
                    // appended instead, for example at index 4 of a 4-child panel.
                    var wideAnchor = wideContainer.Children.IndexOf(HomePerf狂暴);
                    wideContainer.Children.Insert(wideAnchor < 0
                        ? wideContainer.Children.Count : wideAnchor + 1, wideClone);
                    HomePerf极致 = wideClone;
                }
            }
            else if (!visible && HomePerf极致 != null)
            {
                if (HomePerf极致.Parent is Panel wideContainer)
                {
                    wideContainer.Children.Remove(HomePerf极致);
                }
                // The field is cleared even when the button had no Panel parent, so the next
                // visible call builds a fresh clone.
                HomePerf极致 = null;
            }
        }

        /// <summary>性能模式分段按钮，组内互斥，档位从 Tag 数字读取。</summary>
        private void Mode_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton clicked)
            {
                return;
            }
            // The group is rebuilt on every click because HomePerf静音狂暴 and HomePerf极致 may be null
            // at any time. Only the non-null optional buttons join the mutual exclusion.
            var modeGroup = new List<ToggleButton>
            {
                HomePerf静音, HomePerf平衡, HomePerf狂暴, HomePerf自定义
            };
            if (HomePerf静音狂暴 != null)
            {
                modeGroup.Add(HomePerf静音狂暴);
            }
            if (HomePerf极致 != null)
            {
                modeGroup.Add(HomePerf极致);
            }

            // The checked state is settled before any command is sent. If the Tag later fails to
            // parse, the clicked button stays checked while no mode call is made and StatusText is
            // left unchanged.
            foreach (var btn in modeGroup)
            {
                btn.IsChecked = btn == clicked;
            }

            // The optional buttons are matched by identity and tested first, so their Tag values
            // are never parsed.
            if (HomePerf静音狂暴 != null && clicked == HomePerf静音狂暴)
            {
                _owner?.WideSetSilentTurbo();
                StatusText.Text = WpfStrings.MainWindow_xaml_Text_6 + clicked.Content?.ToString();
            }
            else if (HomePerf极致 != null && clicked == HomePerf极致)
            {
                _owner?.WideSetMode(5);
                StatusText.Text = WpfStrings.MainWindow_xaml_Text_6 + clicked.Content?.ToString();
            }
            else if (clicked == HomePerf自定义)
            {
                _owner?.WideActivateCustomMode();
                // AppConfig.IsNotFalse decides between jumping to the "custom" page and only
                // updating the status text. The custom-mode call is made in either case.
                if (AppConfig.IsNotFalse("custom_tile_jump_enabled"))
                {
                    ApplyPage("custom");
                }
                else
                {
                    // 总开关关闭：沿用原有的"选中自定义 + 状态文字"行为，不跳页。
                    StatusText.Text = WpfStrings.MainWindow_xaml_Text_6 + clicked.Content?.ToString();
                }
            }
            else if (clicked == HomePerf狂暴)
            {
                // While the silent-turbo option is visible, HomePerf狂暴 sends the fixed mode 1 with
                // a false second argument instead of its own Tag. Otherwise it follows the same
                // Tag path as the remaining buttons.
                if (_owner?.WideSilentTurboVisible == true)
                {
                    _owner.WideSetMode(1, false);
                    StatusText.Text = WpfStrings.MainWindow_xaml_Text_6 + clicked.Content?.ToString();
                }
                else
                {
                    var modeTag = clicked.Tag as string;
                    if (modeTag != null && int.TryParse(modeTag, out var stockMode))
                    {
                        _owner?.WideSetMode(stockMode);
                        StatusText.Text = WpfStrings.MainWindow_xaml_Text_6 + clicked.Content?.ToString();
                    }
                }
            }
            else
            {
                var modeTag = clicked.Tag as string;
                if (modeTag != null && int.TryParse(modeTag, out var mode))
                {
                    _owner?.WideSetMode(mode);
                    StatusText.Text = WpfStrings.MainWindow_xaml_Text_6 + clicked.Content?.ToString();
                }
            }
        }

        /// <summary>
        /// GPU buttons send their parsed Tag to _owner and nothing else. No exclusion or status
        /// text is handled here, and a missing or non-numeric Tag makes the click a no-op.
        /// </summary>
        private void Gpu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton clicked) return;
            var modeTag = clicked.Tag as string;
            if (modeTag == null || !int.TryParse(modeTag, out var mode)) return;
            _owner?.WideSetGpuMode(mode);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton clicked) return;
            var refreshTag = clicked.Tag as string;
            if (refreshTag == null || !int.TryParse(refreshTag, out var refresh)) return;

            // Every registered refresh button is re-checked by comparing its rate with the parsed
            // one. For example, clicking a button tagged "120" checks every entry whose rate is
            // 120, unchecks the rest, and shows the status prefix followed by "120 Hz".
            foreach (var (btn, btnRefresh) in _displayRefreshButtons)
            {
                btn.IsChecked = btnRefresh == refresh;
            }

            _owner?.WideSetRefresh(refresh);
            StatusText.Text = WpfStrings.MainWindow_xaml_Text_8 + refresh + " Hz";
        }

        /// <summary>
        /// The handler is async void, so StatusText is written after the toggle completes. When
        /// _owner is null, success short-circuits to false and the failure text is shown without
        /// any call.
        /// </summary>
        private async void QuickTile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button
                || button.Tag is not string key) return;
            var success = _owner != null && await _owner.DashboardCommands.ToggleQuickAsync(key);
            var label = QuickSwitchService.Label(key);
            StatusText.Text = success ? WpfStrings.QuickTileToggled + label : WpfStrings.QuickTileToggleFailed + label;
        }

        private async void MoreSwitch_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button
                || button.Tag is not string key) return;
            var success = _owner != null && await _owner.DashboardCommands.ToggleQuickAsync(key);
            var label = QuickSwitchService.Label(key);
            StatusText.Text = success ? WpfStrings.MoreSwitchToggled + label : WpfStrings.MoreSwitchToggleFailed + label;
        }

        /// <summary>
        /// Each group becomes a title TextBlock followed by a WrapPanel of toggle tiles, added to
        /// MoreSwitchGrid in the order _owner returns them. Both the grid and the key→tile map are
        /// cleared first, so calling this again fully replaces the panel.
        /// </summary>
        private void BuildMoreSwitchTiles()
        {
            if (MoreSwitchGrid == null || _owner == null) return;
            MoreSwitchGrid.Children.Clear();
            _moreSwitchTiles.Clear();
            foreach (var (group, tiles) in _owner.WideMoreSwitches())
            {
                MoreSwitchGrid.Children.Add(new TextBlock
                {
                    Text = QuickSwitchService.GroupTitle(group),
                    Style = (Style)FindResource("MutedText"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(2, 10, 0, 6)
                });
                var panel = new WrapPanel();
                foreach (var (switchKey, switchLabel, currentOn) in tiles)
                {
                    var displayLabel = QuickSwitchService.Label(switchKey, switchLabel);
                    var tile = new ToggleButton
                    {
                        Content = displayLabel,
                        Style = (Style)FindResource("SegmentButton"),
                        IsChecked = currentOn,
                        Margin = new Thickness(0, 0, 8, 8),
                        MinWidth = 110,
                        ToolTip = QuickSwitchService.Tooltip(switchKey)
                    };
                    // The indexer overwrites, so if a key appears in two groups both tiles are
                    // shown but only the last one is updated by RefreshMoreSwitchTiles.
                    _moreSwitchTiles[switchKey] = tile;
                    tile.Click += CreateQuickSwitchHandler(tile, switchKey, displayLabel);
                    panel.Children.Add(tile);
                }
                MoreSwitchGrid.Children.Add(panel);
            }
        }

        private FrameworkElement CreateWideQuickIcon(string key, string glyph)
        {
            return QuickIconFactory.Create(key, glyph);
        }

        /// <summary>
        /// Rebuilds the quick-tile row from _owner.WideQuickTiles(), then appends a fixed edit
        /// tile.
        /// </summary>
        private void BuildQuickTiles()
        {
            if (_owner == null || QuickTilesGrid == null) return;
            QuickTilesGrid.Children.Clear();
            _quickTileButtons.Clear();
            foreach (var (key, tileLabel, glyph, enabled) in _owner.WideQuickTiles())
            {
                var displayLabel = QuickSwitchService.Label(key, tileLabel);
                var icon = CreateWideQuickIcon(key, glyph);
                var labelText = new TextBlock
                {
                    Text = displayLabel + (enabled ? " · " + WpfStrings.StateOn : " · " + WpfStrings.StateOff),
                    FontSize = 9,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0),
                    Style = (Style)FindResource("MutedText")
                };
                var painter = new StackPanel();
                painter.Children.Add(icon);
                painter.Children.Add(labelText);
                // Tag holds the switch key that QuickTile_Click reads back to toggle this tile.
                var tile = new Button
                {
                    Style = (Style)FindResource("TileButton"),
                    Tag = key,
                    Content = painter,
                    Width = 72,
                    Height = 52,
                    Margin = new Thickness(3),
                    Padding = new Thickness(4, 3, 4, 3),
                    ToolTip = QuickSwitchService.Tooltip(key)
                };
                tile.Click += QuickTile_Click;
                QuickTilesGrid.Children.Add(tile);
                // The plain label is kept beside the TextBlock so RefreshQuickTiles can rewrite
                // the " · on/off" suffix without re-reading the list.
                _quickTileButtons.Add((key, tile, labelText, displayLabel));
            }

            // "编辑"磁贴
            var editIcon = new StackPanel();
            editIcon.Children.Add(new TextBlock
            {
                Text = "\uE710",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            editIcon.Children.Add(new TextBlock
            {
                Text = WpfStrings.MainWindow_xaml_Text_9,
                FontSize = 9,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0),
                Style = (Style)FindResource("MutedText")
            });
            // The edit tile has no Tag and its own handler, so it never reaches QuickTile_Click.
            // After _owner's edit call it rebuilds the whole row to pick up any changed tile list.
            var editTile = new Button
            {
                Style = (Style)FindResource("TileButton"),
                Content = editIcon,
                Width = 72,
                Height = 52,
                Margin = new Thickness(3),
                Padding = new Thickness(4, 3, 4, 3)
            };
            editTile.Click += (_, _) => { _owner?.WideEditQuickTiles(); BuildQuickTiles(); };
            QuickTilesGrid.Children.Add(editTile);

            // 列数取磁贴总数，全部排在一行。
            QuickTilesGrid.Columns = Math.Max(1, QuickTilesGrid.Children.Count);

            // The build only sets the label text. Border and background styling, and any
            // pending-state override, are applied by this refresh, which fetches the tile list a
            // second time.
            RefreshQuickTiles();
        }

        private void RefreshMoreSwitchTiles()
        {
            try
            {
                if (_owner == null || _moreSwitchTiles.Count == 0)
                {
                    return;
                }

                // States are gathered case-insensitively across all groups, and a later duplicate
                // key wins. Tiles whose key is no longer returned keep whatever checked state they
                // already had.
                var values = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (var (_, tiles) in _owner.WideMoreSwitches())
                {
                    foreach (var (switchKey, _, currentOn) in tiles)
                    {
                        values[switchKey] = currentOn;
                    }
                }

                foreach (var item in _moreSwitchTiles)
                {
                    if (values.TryGetValue(item.Key, out var currentOn))
                    {
                        item.Value.IsChecked = currentOn;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Re-reads tile states and restyles every recorded tile, showing accent border and fill
        /// when on, plain border when off. It does not add or remove tiles, so keys that appear
        /// after the last BuildQuickTiles are not shown.
        /// </summary>
        private void RefreshQuickTiles()
        {
            if (_owner == null) return;
            (string Key, string Label, string Symbol, bool Enabled)[] tiles;
            using (UiTrace.Phase("quick-tiles-fetch"))
            {
                tiles = _owner.WideQuickTiles();
            }
            var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, _, _, enabled) in tiles)
            {
                map[key] = enabled;
            }
            foreach (var (key, tile, state, label) in _quickTileButtons)
            {
                // A key missing from the freshly fetched list is shown as off.
                var on = map.TryGetValue(key, out var value) && value;

                // 有挂起操作时，读到旧状态别闪回去 —— 到位清账、6 秒兜底。
                if (_quickTilePending.TryGetValue(key, out var pendingExpect))
                {
                    // Worked case: with an expected value of true, a read of false 2000 ms after
                    // the pending tick still shows on. The same read after 6000 ms drops the entry
                    // and shows off. Any read of true clears the entry at once.
                    if (on == pendingExpect)
                    {
                        _quickTilePending.Remove(key);
                        _quickTilePendingTick.Remove(key);
                    }
                    else if (Environment.TickCount64 - _quickTilePendingTick.GetValueOrDefault(key) < 6000)
                    {
                        on = pendingExpect;
                    }
                    else
                    {
                        _quickTilePending.Remove(key);
                        _quickTilePendingTick.Remove(key);
                    }
                }

                state.Text = label + (on ? " · " + WpfStrings.StateOn : " · " + WpfStrings.StateOff);
                tile.BorderBrush = on ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("CardBorderBrush");
                tile.BorderThickness = new Thickness(on ? 2 : 1);
                // A new semi-transparent accent brush (alpha 38 of 255) is created for each on
                // tile on every refresh. Off tiles use the shared transparent brush.
                tile.Background = on ? new SolidColorBrush(Color.FromArgb(38, 74, 158, 255)) : Brushes.Transparent;
            }
        }
    }
}
