/*
 * Builds the event handlers behind the window's quick-switch tiles and lighting cards. Quick tiles
 * use an optimistic pending entry: the entry is set, the tiles are redrawn, and the toggle is
 * awaited from the owner. Lighting cards keep their controls and current choices in a
 * LightCardState object, and its edit handlers end by calling ApplyLightCardAsync. Except on the
 * white-backlight keyboard path, that method saves the channel settings through WpfBackend and
 * then sends them through the owner. Slider edits are debounced through DispatcherTimers that are
 * stopped and restarted on each change. The lightUiSyncing flag keeps slider changes made by code
 * from starting a send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CalleVel.Contracts;
using L_Welvolin.WpfP0.Services;
using L_Welvolin.WpfP0.Resources;

namespace L_Welvolin.WpfP0;

public partial class MainWindow
{
    /// <summary>
    /// After the toggle is awaited, the tile's checked state is read back from WideMoreSwitches
    /// instead of being flipped locally, so the tile and the status text show the state the owner
    /// reports.
    /// </summary>
    private RoutedEventHandler CreateQuickSwitchHandler(ToggleButton tile, string switchKey, string displayLabel)
    {
        return async (_, _) =>
        {
            await _owner.DashboardCommands.ToggleQuickAsync(switchKey);
            var current = _owner.WideMoreSwitches()
                .SelectMany(groupItems => groupItems.Item2)
                .FirstOrDefault(item => item.Item1 == switchKey)
                .Item3;
            tile.IsChecked = current;
            StatusText.Text = (current ? WpfStrings.QuickSwitchedOnPrefix : WpfStrings.QuickSwitchedOffPrefix) + displayLabel;
        };
    }

    private RoutedEventHandler CreateQuickTileToggleHandler(string key)
    {
        return async (_, _) =>
        {
            // With no owner the click does nothing, and no pending entry is left behind.
            if (_owner is null)
            {
                return;
            }

            // The current state is read before toggling so the pending entry can hold its
            // opposite. This is the placeholder that the first RefreshQuickTiles call draws while
            // the await is still running.
            var wasOn = _owner.WideQuickTiles().FirstOrDefault(item => item.Item1 == key).Item4;
            _quickTilePending[key] = !wasOn;
            // The tick stamp is stored next to the pending value under the same key. A second
            // click on that key overwrites both.
            _quickTilePendingTick[key] = Environment.TickCount64;
            RefreshQuickTiles();
            // On success the pending entry is kept; only a failed toggle removes it.
            var applied = await _owner.WideToggleQuickAsync(key);
            if (!applied)
            {
                // 失败：撤销乐观占位，避免按钮常亮到缓存刷新。
                _quickTilePending.Remove(key);
            }
            // The tiles are redrawn again once the awaited result is known, and the iGPU-saving
            // view is refreshed with them.
            RefreshQuickTiles();
            RefreshIgpuSaving();
        };
    }

    /// <summary>
    /// Converts one card's control values into a send. The slider is used as-is for keyboard, HID
    /// keyboard and grade-light channels. Other channels scale a 0–100 slider to a 0–4 level. Speed
    /// becomes 0 when the effect has no speed. Any exception ends up in the status text instead of
    /// escaping, which matters because the callers do not await this task.
    /// </summary>
    private async Task ApplyLightCardAsync(string topic, string effect, Slider slider, Slider speed, int colorArgb, int[] mixColors, int breathingIndex, int[] manualIndexes, bool powerOn, bool channelPowerOsd)
    {
        try
        {
            var keyboardChannel = string.Equals(topic, "Keyboard/Ctrl", StringComparison.Ordinal);
            var gradeLightChannel = IsGradeLightChannel(topic);
            var hidKeyboard = keyboardChannel && WpfBackend.IsHidKeyboardNow();
            var sliderValue = (int)Math.Round(slider.Value);
            // Integer division rounds down here: a slider at 60 gives 60*4/100 = 2, 24 gives 0 and
            // 100 gives 4. The clamp holds the result within 0–4.
            var light = hidKeyboard || keyboardChannel || gradeLightChannel ? sliderValue : Math.Clamp(sliderValue * 4 / 100, 0, 4);
            var speedValue = EffectSupportsSpeed(topic, effect, effect.StartsWith("hid:", StringComparison.Ordinal)) ? (int)Math.Round(speed.Value) : 0;
            // White-backlight keyboards skip the stored channel settings completely. Only the
            // level and the power state are sent, nothing is saved, and with no owner the method
            // returns silently.
            if (topic == "Keyboard/Ctrl" && WideIsWhiteBacklightKeyboard())
            {
                if (_owner is not null)
                {
                    var sent = await _owner.WideApplyWhiteBacklightAsync(light, powerOn);
                    StatusText.Text = sent
                        ? WpfStrings.L("白色背光已下发", "White backlight sent")
                        : WpfStrings.L("白色背光下发失败", "Failed to send white backlight");
                }
                return;
            }

            // The stored settings for this topic and effect are loaded first, so any field not
            // assigned below keeps its saved value. For example, BrightnessPct stays unchanged
            // unless the keyboard is HID.
            var settings = WpfBackend.LoadLightChannelSettings(topic, effect);
            settings.Effect = effect;
            // For HID keyboards the slider is a percentage. Light stores the level from
            // MapPercentToLevel, while BrightnessPct keeps the raw percent.
            settings.Light = hidKeyboard ? WpfBackend.MapPercentToLevel(light) : light;
            settings.BrightnessPct = hidKeyboard ? light : settings.BrightnessPct;
            settings.Speed = speedValue;
            settings.ColorArgb = colorArgb;
            // Cloning keeps later edits to the card's arrays from changing the settings object
            // that is being saved.
            settings.MixColors = (int[])mixColors.Clone();
            settings.ManualIndexes = (int[])manualIndexes.Clone();
            settings.BreathingIndex = breathingIndex;
            settings.UsePresetColor = false;
            settings.PowerOn = powerOn;
            // Saving happens before the owner check, so edits persist even when no owner is
            // available to send them.
            WpfBackend.SaveLightChannelSettings(topic, settings);
            if (_owner is null)
            {
                StatusText.Text = WpfStrings.StatusLightSavedOffline;
                return;
            }

            // The send uses the computed light and speed, not the HID-mapped Light stored above.
            // channelPowerOsd is true only for the timer-driven calls.
            var applied = await _owner.WideApplyLightAsync(topic, effect, light, speedValue, colorArgb, powerOn, channelPowerOsd);
            StatusText.Text = applied
                ? WpfStrings.L("灯光已下发：", "Lighting sent: ") + topic + " / " + effect
                : WpfStrings.L("灯光下发失败：", "Failed to send lighting: ") + topic + " / " + effect;
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(WpfStrings.StatusLightEditFailed, ex.Message);
        }
    }

    /// <summary>
    /// Shared state for one lighting card, captured by its event handlers. The apply calls read the
    /// sliders through sliderRef and speedRef, while the display code uses slider and speed. The
    /// timer ticks read the power state through the nullable powerRef and treat a missing toggle as
    /// off; the click handlers read power.
    /// </summary>
    private sealed class LightCardState
    {
        public LightChannelSettings settings;
        /// <summary>
        /// UpdateEffectUi only replaces this array with a stored mix of exactly seven colors.
        /// </summary>
        public int[] mixColors;
        public List<Button> mixButtons;
        public string topic;
        public string selectedEffect;
        public DispatcherTimer lightApplyTimer;
        public MainWindow mainWindow;
        public Slider sliderRef;
        public Slider speedRef;
        public int colorArgb;
        public int breathingIndex;
        public int[] manualIndexes;
        public ToggleButton? powerRef;
        public DispatcherTimer speedApplyTimer;
        public string title;
        public List<ToggleButton> effectButtons;
        public Action<string>? updateEffectUi;
        public ToggleButton power;
        public Border swatch;
        public TextBlock colorLabel;
        public List<Button> breathButtons;
        public List<Button> manualButtons;
        /// <summary>
        /// True while the speed thumb is held, so value changes made during a drag do not start the
        /// send timer.
        /// </summary>
        public bool speedDragging;
        public TextBlock speedText;
        public Slider speed;
        /// <summary>
        /// Set for the whole of UpdateEffectUi so that the slider values it assigns do not restart
        /// the debounce timers.
        /// </summary>
        public bool lightUiSyncing;
        public Slider slider;
        public TextBlock value;
        /// <summary>
        /// Selects a percent display for the brightness value text instead of "value/max".
        /// </summary>
        public bool hidContinuous;
        public int maxLight;
        public bool keyboardChannel;
        public bool singleZoneKeyboard;
        public bool gradeLightChannel;
        public StackPanel colorSection;
        public StackPanel mixSection;
        public StackPanel breathSection;
        public StackPanel manualSection;
        public Grid speedRow;
        public TextBlock speedLabel;

        /// <summary>
        /// Compares with the effect in the loaded settings, not with selectedEffect, so it shows
        /// what was stored when the card was built.
        /// </summary>
        internal bool IsCurrentEffect((string, string) item)
        {
            return item.Item1 == settings.Effect;
        }

        /// <summary>
        /// Loops up to the shorter of the two lists. The alpha comes from the stored int, and the
        /// tooltip shows only RGB.
        /// </summary>
        internal void RefreshMixButtons()
        {
            for (var colorIndex = 0; colorIndex < mixColors.Length && colorIndex < mixButtons.Count; colorIndex++)
            {
                var color = System.Drawing.Color.FromArgb(mixColors[colorIndex]);
                mixButtons[colorIndex].Background = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
                mixButtons[colorIndex].ToolTip = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            }
        }

        /// <summary>
        /// The same mix is written both to the selected effect and to "ColorMarquee", so the two
        /// share one palette. Failures are swallowed so the apply that follows still runs.
        /// </summary>
        internal void SaveMixColors()
        {
            try
            {
                var mixSettings = WpfBackend.LoadLightChannelSettings(topic, selectedEffect);
                mixSettings.MixColors = (int[])mixColors.Clone();
                WpfBackend.SaveLightChannelSettings(topic, mixSettings);
                var cycleSettings = WpfBackend.LoadLightChannelSettings(topic, "ColorMarquee");
                cycleSettings.MixColors = (int[])mixColors.Clone();
                WpfBackend.SaveLightChannelSettings(topic, cycleSettings);
            }
            catch
            {
            }
        }

        internal void OnLightApplyTimerTick(object sender, EventArgs e)
        {
            // The timer is stopped first so that each burst of slider changes produces exactly one
            // send. The returned task is not awaited; errors are handled inside
            // ApplyLightCardAsync.
            lightApplyTimer.Stop();
            mainWindow.ApplyLightCardAsync(topic, selectedEffect, sliderRef, speedRef, colorArgb, mixColors, breathingIndex, manualIndexes, powerRef?.IsChecked.GetValueOrDefault() ?? false, true);
        }

        internal void OnSpeedApplyTimerTick(object sender, EventArgs e)
        {
            speedApplyTimer.Stop();
            mainWindow.ApplyLightCardAsync(topic, selectedEffect, sliderRef, speedRef, colorArgb, mixColors, breathingIndex, manualIndexes, powerRef?.IsChecked.GetValueOrDefault() ?? false, true);
        }

        internal void OnOpenHidEditorClick(object sender, RoutedEventArgs e)
        {
            mainWindow.OpenWideHidKeyboardEditor(title);
        }

        internal void OnCustomColorClick(object sender, RoutedEventArgs e)
        {
            // The dialog is modal. If it is cancelled or returns no result, the card keeps its
            // previous color.
            var dialog = new ColorPickerWindow(System.Drawing.Color.FromArgb(colorArgb)) { Owner = mainWindow };
            if (dialog.ShowDialog().GetValueOrDefault() && dialog.Result is { } selected)
            {
                colorArgb = selected.ToArgb();
                // The swatch is forced opaque, while the label shows all eight hex digits, alpha
                // included.
                swatch.Background = new SolidColorBrush(Color.FromArgb(255, selected.R, selected.G, selected.B));
                colorLabel.Text = "#" + colorArgb.ToString("X8");
                mainWindow.ApplyLightCardAsync(topic, selectedEffect, sliderRef, speedRef, colorArgb, mixColors, breathingIndex, manualIndexes, power.IsChecked.GetValueOrDefault(), false);
            }
        }

        internal void RefreshManualButtons()
        {
            for (var colorIndex = 0; colorIndex < manualButtons.Count && colorIndex < manualIndexes.Length; colorIndex++)
            {
                // Manual slots hold 1-based palette indexes. A stored 0 clamps to 1 and reads
                // ManualPalette[0]; a stored 35 clamps to 29 and reads ManualPalette[28].
                var color = System.Drawing.Color.FromArgb(LightChannelSettings.ManualPalette[Math.Clamp(manualIndexes[colorIndex], 1, 29) - 1]);
                manualButtons[colorIndex].Background = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
                manualButtons[colorIndex].ToolTip = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            }
        }

        internal void OnSpeedDragStarted(object sender, DragStartedEventArgs e)
        {
            speedDragging = true;
            // Stopping here cancels any pending send, so nothing is sent until the drag completes.
            speedApplyTimer.Stop();
        }

        internal void OnSpeedDragCompleted(object sender, DragCompletedEventArgs e)
        {
            speedDragging = false;
            speedApplyTimer.Stop();
            // Restarting after release sends once for the final position of the drag.
            speedApplyTimer.Start();
        }

        internal void OnSpeedValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The text updates on every change, even while syncing or dragging; only the send is
            // held back.
            speedText.Text = ((int)Math.Round(speed.Value)).ToString() + "/" + ((int)speed.Maximum).ToString();
            if (lightUiSyncing || speedDragging)
            {
                return;
            }
            speedApplyTimer.Stop();
            speedApplyTimer.Start();
        }

        internal void OnPowerClick(object sender, RoutedEventArgs e)
        {
            mainWindow.ApplyLightCardAsync(topic, selectedEffect, sliderRef, speedRef, colorArgb, mixColors, breathingIndex, manualIndexes, power.IsChecked.GetValueOrDefault(), false);
        }

        /// <summary>
        /// Every user change restarts lightApplyTimer, so rapid changes collapse into one send
        /// after the interval.
        /// </summary>
        internal void OnLightValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var resolved = (int)Math.Round(slider.Value);
            value.Text = hidContinuous ? resolved.ToString() + "%" : resolved.ToString() + "/" + maxLight.ToString();
            if (lightUiSyncing)
            {
                return;
            }
            lightApplyTimer.Stop();
            lightApplyTimer.Start();
        }

        /// <summary>
        /// Chooses which sections are shown for an effect and reloads that effect's stored values
        /// into the card's controls and fields. HID effects are named "hid:&lt;number&gt;". Only
        /// "hid:0" and "hid:9" show the color picker; "hid:3" or an unparsable suffix do not.
        /// </summary>
        internal void UpdateEffectUi(string effect)
        {
            lightUiSyncing = true;
            try
            {
                var isHidEffect = effect.StartsWith("hid:", StringComparison.Ordinal);
                var hidEffect = -1;
                var hidSingleColor = isHidEffect && int.TryParse(effect.AsSpan(4), out hidEffect) && (hidEffect == 0 || hidEffect == 9);
                var manualEffect = keyboardChannel && !isHidEffect && string.Equals(effect, "Manual", StringComparison.Ordinal);
                // Breathing gets its own section only on single-zone keyboards; elsewhere it falls
                // through to the single-color check.
                var breathingEffect = keyboardChannel && !isHidEffect && singleZoneKeyboard && string.Equals(effect, "Breathing", StringComparison.Ordinal);
                bool showColor;
                bool showMix;
                if (isHidEffect)
                {
                    showColor = hidSingleColor;
                    showMix = false;
                }
                else if (gradeLightChannel)
                {
                    // On grade-light channels the catalog decides: color mode 1 shows the single
                    // color and 7 shows the seven-color mix.
                    var colorMode = LightingCatalog.LightEffectColorMode(effect);
                    showColor = colorMode == 1;
                    showMix = colorMode == 7;
                }
                else if (keyboardChannel)
                {
                    // Keyboards hide the single color for Manual, single-zone Breathing and
                    // Rainbow, even when the effect counts as single-color.
                    showColor = !manualEffect && !breathingEffect && !string.Equals(effect, "Rainbow", StringComparison.Ordinal) && LightingFacts.IsSingleColorEffect(effect);
                    showMix = false;
                }
                else
                {
                    showColor = !breathingEffect && LightingFacts.IsSingleColorEffect(effect);
                    showMix = false;
                }

                var supportsSpeed = EffectSupportsSpeed(topic, effect, isHidEffect);
                var (speedMinimum, speedMaximum, speedCaption) = EffectSpeedInfo(topic, effect);
                colorSection.Visibility = showColor ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                mixSection.Visibility = showMix ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                breathSection.Visibility = breathingEffect ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                manualSection.Visibility = manualEffect ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                speedRow.Visibility = supportsSpeed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                speedLabel.Text = speedCaption;

                // Settings are loaded per effect, so switching effects restores that effect's own
                // brightness, speed and colors.
                var effectSettings = WpfBackend.LoadLightChannelSettings(topic, effect);
                if (breathingEffect)
                {
                    // Breathing indexes are clamped to 1–4. Button i is outlined when i+1 equals
                    // the index.
                    breathingIndex = Math.Clamp(effectSettings.BreathingIndex, 1, 4);
                    for (var breathIndex = 0; breathIndex < breathButtons.Count; breathIndex++)
                    {
                        breathButtons[breathIndex].BorderThickness = new Thickness(breathIndex + 1 == breathingIndex ? 2 : 0);
                    }
                }
                if (manualEffect)
                {
                    // ToArray copies the stored array or the defaults, so the clamping below does
                    // not modify either of them.
                    manualIndexes = (effectSettings.ManualIndexes ?? LightChannelSettings.DefaultManualIndexes).ToArray();
                    for (var index = 0; index < manualIndexes.Length; index++)
                    {
                        manualIndexes[index] = Math.Clamp(manualIndexes[index], 1, 29);
                    }
                    RefreshManualButtons();
                }
                if (showMix)
                {
                    var storedMix = effectSettings.MixColors;
                    if (storedMix is { Length: 7 })
                    {
                        mixColors = (int[])storedMix.Clone();
                        RefreshMixButtons();
                    }
                }

                // Channels that store a 0–4 level are scaled back to percent, so a stored 3 shows
                // as 75. This is the inverse of ApplyLightCardAsync, where 75*4/100 gives 3 again.
                var light = gradeLightChannel || keyboardChannel ? effectSettings.Light : Math.Clamp(effectSettings.Light * 25, 0, 100);
                slider.Value = Math.Clamp(light, 0, maxLight);
                // Minimum and Maximum are set before Value, so the clamped speed lands inside the
                // new effect's range.
                speed.Minimum = speedMinimum;
                speed.Maximum = speedMaximum;
                speed.Value = Math.Clamp(effectSettings.Speed, speedMinimum, speedMaximum);
                colorArgb = effectSettings.EffectiveColorArgb();
                // The swatch is built from the RGB bits with alpha forced to 255, the same as the
                // custom-color path.
                swatch.Background = new SolidColorBrush(Color.FromArgb(255, (byte)((colorArgb >> 16) & 0xFF), (byte)((colorArgb >> 8) & 0xFF), (byte)(colorArgb & 0xFF)));
                colorLabel.Text = "#" + colorArgb.ToString("X8");
                value.Text = ((int)Math.Round(slider.Value)).ToString() + "/" + maxLight.ToString();
                speedText.Text = ((int)Math.Round(speed.Value)).ToString() + "/" + speedMaximum.ToString();
            }
            finally
            {
                // Cleared in finally so that an exception cannot leave the sliders unable to
                // trigger sends.
                lightUiSyncing = false;
            }
        }

        internal void SelectEffect(string effectId, ToggleButton button)
        {
            // selectedEffect changes before the UI callback runs. The apply call then reads
            // colorArgb and the other fields after updateEffectUi, so whatever that callback loads
            // is what gets sent.
            selectedEffect = effectId;
            foreach (var effectButton in effectButtons)
            {
                effectButton.IsChecked = effectButton == button;
            }
            updateEffectUi?.Invoke(effectId);
            mainWindow.ApplyLightCardAsync(topic, effectId, sliderRef, speedRef, colorArgb, mixColors, breathingIndex, manualIndexes, power.IsChecked.GetValueOrDefault(), false);
        }

        internal void ApplyPreset(int presetArgb, Button preset)
        {
            colorArgb = presetArgb;
            // The swatch reuses the preset button's brush instead of building a new one from
            // presetArgb.
            swatch.Background = preset.Background;
            colorLabel.Text = "#" + colorArgb.ToString("X8");
            mainWindow.ApplyLightCardAsync(topic, selectedEffect, sliderRef, speedRef, colorArgb, mixColors, breathingIndex, manualIndexes, power.IsChecked.GetValueOrDefault(), false);
        }

        internal void PickMixColor(int index)
        {
            var mixDialog = new ColorPickerWindow(System.Drawing.Color.FromArgb(mixColors[index])) { Owner = mainWindow };
            if (mixDialog.ShowDialog().GetValueOrDefault() && mixDialog.Result is { } selected)
            {
                mixColors[index] = selected.ToArgb();
                RefreshMixButtons();
                // The mix is saved right away for both effects; the apply that follows saves the
                // selected effect again along with the other fields.
                SaveMixColors();
                mainWindow.ApplyLightCardAsync(topic, selectedEffect, sliderRef, speedRef, colorArgb, mixColors, breathingIndex, manualIndexes, power.IsChecked.GetValueOrDefault(), false);
            }
        }

        internal void SelectBreathing(int index)
        {
            // The index is 1-based, matching the highlight rule used in UpdateEffectUi.
            breathingIndex = index;
            for (var breathIndex = 0; breathIndex < breathButtons.Count; breathIndex++)
            {
                breathButtons[breathIndex].BorderThickness = new Thickness(breathIndex + 1 == breathingIndex ? 2 : 0);
            }
            mainWindow.ApplyLightCardAsync(topic, selectedEffect, sliderRef, speedRef, colorArgb, mixColors, breathingIndex, manualIndexes, power.IsChecked.GetValueOrDefault(), false);
        }

        internal void PickManualColor(int index)
        {
            var manualDialog = new ColorPickerWindow(System.Drawing.Color.FromArgb(LightChannelSettings.ManualPalette[Math.Clamp(manualIndexes[index], 1, 29) - 1])) { Owner = mainWindow };
            if (manualDialog.ShowDialog().GetValueOrDefault() && manualDialog.Result is { } selected)
            {
                // Manual slots keep palette indexes, so the slot stores the index returned by
                // NearestManualPaletteIndex, not the ARGB value that was picked.
                manualIndexes[index] = NearestManualPaletteIndex(selected);
                RefreshManualButtons();
                mainWindow.ApplyLightCardAsync(topic, selectedEffect, sliderRef, speedRef, colorArgb, mixColors, breathingIndex, manualIndexes, power.IsChecked.GetValueOrDefault(), false);
            }
        }
    }
}
