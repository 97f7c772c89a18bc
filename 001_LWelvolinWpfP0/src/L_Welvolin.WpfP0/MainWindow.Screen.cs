/*
 * Builds and drives the display section of the main window: refresh-rate buttons, the iGPU saving
 * selector, calibration and color-effect option rows, optional panel features, the ICC settings
 * and a slider editor for the color-effect profile. Each Build method clears its panel and its
 * tracking list, then recreates buttons from the current state reported by _owner, so rebuilding
 * is how the UI resyncs after a change. Settings are written through AppConfig and flushed at
 * once. The _syncingCalibrationUi flag is raised while controls are set from code so the
 * calibration handlers return early. Slider moves restart a 250 ms DispatcherTimer created in
 * BuildScreenControls, so the effect profile is committed once after dragging stops.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using L_Welvolin.WpfP0.Resources;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CalleVel;
using CalleVel.Backend;
using CalleVel.Contracts;
using CalleVel.Display;
using CalleVel.Fan;
using CalleVel.HardwareMonitor;
using CalleVel.Keyboard;
using CalleVel.Lib;
using CalleVel.Power;
using CalleVel.Driver;
using CalleVel.WinApi;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using DrawingImaging = System.Drawing.Imaging;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds the refresh-rate segment from scratch, so calling it again with a new rate list
        /// leaves no stale buttons behind.
        /// </summary>
        private void BuildRefreshRateButtons(int[] rates, int currentHz)
        {
            DisplayRefreshPanel.Children.Clear();
            _displayRefreshButtons.Clear();
            // A NaN ItemWidth lets each button size to its own label, while the fixed 44 height
            // keeps the rows aligned.
            DisplayRefreshPanel.ItemHeight = 44;
            DisplayRefreshPanel.ItemWidth = double.NaN;
            // Records which rate list the buttons were built from, e.g. rates {60, 165} give
            // "60,165", so other code can compare lists without walking the buttons.
            _refreshRatesSignature = string.Join(",", rates);
            foreach (var rateValue in rates)
            {
                var target = rateValue;
                // A button counts as current when it is within 2 Hz of the reported rate, so a
                // reported 59 still checks the 60 Hz button; two close rates can both be checked.
                var button = new ToggleButton
                {
                    Content = rateValue + " Hz",
                    Tag = rateValue.ToString(),
                    Style = (Style)FindResource("SegmentButton"),
                    IsChecked = Math.Abs(rateValue - currentHz) <= 2,
                    Height = 42,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                // Only asks _owner to switch rates; the checked states of the other buttons are
                // not changed here.
                button.Click += (_, _) => _owner?.WideSetRefresh(target);
                DisplayRefreshPanel.Children.Add(button);
                _displayRefreshButtons.Add((button, rateValue));
            }
        }
        /// <summary>
        /// Adds a label, three toggle buttons in the order Off, On, Auto and a status text to the
        /// home iGPU panel; returns early when _owner or the panel is missing.
        /// </summary>
        private void BuildIgpuSavingControls()
        {
            if (_owner == null || HomeIgpuSavingPanel == null) return;
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock { Text = L_Welvolin.WpfP0.Resources.WpfStrings.MainWindow_xaml_Text_14, Style = (Style)FindResource("MutedText"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            var labels = new[] { WpfStrings.StateOff, WpfStrings.StateOn, WpfStrings.StateAuto };
            // Parallel to labels: index i pairs a display label with the mode string sent to
            // _owner.
            var modes = new[] { "OFF", "ON", "AUTO" };
            for (var i = 0; i < labels.Length; i++)
            {
                var mode = modes[i];
                var button = new ToggleButton
                {
                    Content = labels[i],
                    Style = (Style)FindResource("SegmentButton"),
                    Margin = new Thickness(0, 0, 6, 0)
                };
                // Checks the clicked button at once as radio-style feedback, then awaits the
                // change and reloads the real mode, which overrides the optimistic state if the
                // change did not take.
                button.Click += async (_, _) =>
                {
                    foreach (var item in _igpuSavingButtons) item.IsChecked = item == button;
                    await _owner.WideSetIgpuSavingAsync(mode);
                    RefreshIgpuSaving();
                };
                panel.Children.Add(button);
                _igpuSavingButtons.Add(button);
            }
            _igpuSavingState = new TextBlock
            {
                Style = (Style)FindResource("MutedText"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            panel.Children.Add(_igpuSavingState);
            HomeIgpuSavingPanel.Children.Add(panel);
            // The panel stays visible when the feature is unsupported only if the UiQaShowAll
            // switch is on.
            HomeIgpuSavingPanel.Visibility = _owner.WideIgpuSavingSupported || UiQaShowAll.Enabled ? Visibility.Visible : Visibility.Collapsed;
            RefreshIgpuSaving();
        }

        /// <summary>
        /// Syncs the iGPU buttons and status text with the numeric mode read from _owner; the
        /// buttons are disabled whenever the panel would be hidden.
        /// </summary>
        private void RefreshIgpuSaving()
        {
            if (_owner == null || HomeIgpuSavingPanel == null) return;
            var visible = _owner.WideIgpuSavingSupported || UiQaShowAll.Enabled;
            HomeIgpuSavingPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            var mode = _owner.WideIgpuSavingMode;
            foreach (var item in _igpuSavingButtons) item.IsEnabled = visible;
            // The numeric mode does not follow button order: 1 checks Off (index 0), 0 checks On
            // (index 1), 3 checks Auto (index 2); any other value leaves all three unchecked.
            if (_igpuSavingButtons.Count >= 3)
            {
                _igpuSavingButtons[0].IsChecked = mode == 1;
                _igpuSavingButtons[1].IsChecked = mode == 0;
                _igpuSavingButtons[2].IsChecked = mode == 3;
            }
            // Uses the same mapping for the text, with the Unknown text for other modes and the
            // Unsupported text when the panel is hidden.
            if (_igpuSavingState != null)
                _igpuSavingState.Text = visible
                    ? mode switch
                    {
                        0 => WpfStrings.IgpuSavingCurrentOn,
                        1 => WpfStrings.IgpuSavingCurrentOff,
                        3 => WpfStrings.IgpuSavingCurrentAuto,
                        _ => WpfStrings.IgpuSavingCurrentUnknown
                    }
                    : WpfStrings.IgpuSavingCurrentUnsupported;
        }

        /// <summary>
        /// One-time setup of the screen page: toggles and option rows from _owner, calibration
        /// settings from AppConfig, then the commit timer, then backend gating.
        /// </summary>
        private void BuildScreenControls()
        {
            if (_owner == null) return;
            var (calOn, _, _) = _owner.WideCalibration();
            ScreenCalibrationToggle.IsChecked = calOn;
            var (effOn, _, _) = _owner.WideDisplayEffect();
            ScreenEffectToggle.IsChecked = effOn;
            BuildCalibrationOptions();
            BuildEffectOptions();
            BuildScreenFeatures();
            LoadCalibrationSettings();
            // Debounce timer: each slider change restarts it, and when it fires it stops itself
            // first, so one burst of drags gives a single CommitEffectProfileAsync call.
            _effectCommitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _effectCommitTimer.Tick += async (_, _) =>
            {
                _effectCommitTimer.Stop();
                await CommitEffectProfileAsync();
            };
            UpdateScreenBackendGating();
        }

        /// <summary>
        /// Called from outside when the calibration option list may have changed; rebuilds the
        /// buttons and resyncs the on/off toggle.
        /// </summary>
        internal void ReloadCalibrationOptions()
        {
            if (_owner == null || ScreenCalibrationOptionsPanel == null) return;
            BuildCalibrationOptions();
            var (calOn, _, _) = _owner.WideCalibration();
            ScreenCalibrationToggle.IsChecked = calOn;
        }

        private void BuildCalibrationOptions()
        {
            if (_owner == null) return;
            ScreenCalibrationOptionsPanel.Children.Clear();
            _calibrationOptionButtons.Clear();
            var (_, opts, cur) = _owner.WideCalibration();
            _calibrationOptionSignature = string.Join("\u0001", opts.Select(option => option.Name));
            for (var i = 0; i < opts.Length; i++)
            {
                // The for-loop variable is shared by every iteration, so it is copied here; the
                // handler would otherwise see the final value of i.
                var idx = i;
                var button = new ToggleButton
                {
                    Content = opts[i].Name,
                    Style = (Style)FindResource("SegmentButton"),
                    IsChecked = i == cur,
                    Margin = new Thickness(0, 0, 8, 8)
                };
                // Tells _owner the new index, then checks only the clicked button so the row acts
                // like a radio group.
                button.Click += (_, _) =>
                {
                    _owner.WideSetCalibrationIndex(idx);
                    foreach (var item in _calibrationOptionButtons)
                        item.IsChecked = item == button;
                };
                _calibrationOptionButtons.Add(button);
                ScreenCalibrationOptionsPanel.Children.Add(button);
            }
        }

        /// <summary>
        /// Same pattern as BuildCalibrationOptions but for color-effect modes, without a signature.
        /// </summary>
        private void BuildEffectOptions()
        {
            if (_owner == null) return;
            ScreenEffectOptionsPanel.Children.Clear();
            _effectOptionButtons.Clear();
            var (_, opts, cur) = _owner.WideDisplayEffect();
            for (var i = 0; i < opts.Length; i++)
            {
                var idx = i;
                var button = new ToggleButton
                {
                    Content = opts[i].Name,
                    Style = (Style)FindResource("SegmentButton"),
                    IsChecked = i == cur,
                    Margin = new Thickness(0, 0, 8, 8)
                };
                button.Click += (_, _) =>
                {
                    _owner.WideSetDisplayEffectIndex(idx);
                    foreach (var item in _effectOptionButtons) item.IsChecked = item == button;
                    // If the editor is open, it is rebuilt so the sliders show the profile of the
                    // newly chosen mode.
                    if (ScreenEffectEditorPanel.Visibility == Visibility.Visible) BuildEffectEditor();
                };
                _effectOptionButtons.Add(button);
                ScreenEffectOptionsPanel.Children.Add(button);
            }
        }

        /// <summary>
        /// Hides the card first and shows it again only if at least one supported feature added a
        /// control, so a device with none shows no empty card.
        /// </summary>
        private void BuildScreenFeatures()
        {
            if (_owner == null || ScreenFeaturesPanel == null) return;
            ScreenFeaturesPanel.Children.Clear();
            _screenFeatures.Clear();
            ScreenFeaturesCard.Visibility = Visibility.Collapsed;
            // Overdrive is set by a fire-and-forget async call; the result is not awaited.
            AddScreenFeature(WpfStrings.L("显示响应加速", "Display overdrive"), () => _owner.SupportsLcdOverdrive, () => _owner.LcdOverdrive, on => _ = _owner.SetLcdOverdriveAsync(on));
            // MiniLED and HDR only offer toggle calls, so the setter toggles only when the current
            // state differs from the wanted one.
            AddScreenFeature(WpfStrings.L("MiniLED 分区控光", "MiniLED local dimming"), () => _owner.SupportsMiniled, () => _owner.MiniledOn, on => { if (_owner.MiniledOn != on) _owner.ToggleMiniled(); });
            AddScreenFeature("HDR Color Control", () => _owner.SupportsHdrControl, () => _owner.HdrControlOn, on => { if (_owner.HdrControlOn != on) _owner.ToggleHdrControl(); });
            if (_owner.SupportsFhd)
            {
                var fhd = new Button { Content = WpfStrings.MainWindow_xaml_Content_6, Style = (Style)FindResource("FlatButton"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 8, 8) };
                fhd.Click += (_, _) => _owner.ToggleFhd();
                ScreenFeaturesPanel.Children.Add(fhd);
            }
            ScreenFeaturesCard.Visibility = ScreenFeaturesPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Adds a toggle only when supported() returns true; an exception from supported() counts
        /// as unsupported. The supported, get and set callbacks are stored with the button in
        /// _screenFeatures.
        /// </summary>
        private void AddScreenFeature(string label, Func<bool> supported, Func<bool> get, Action<bool> set)
        {
            var available = false;
            try { available = supported(); } catch { }
            if (!available) return;
            var button = new ToggleButton
            {
                Content = label,
                Style = (Style)FindResource("SegmentButton"),
                IsChecked = get(),
                Margin = new Thickness(0, 0, 8, 8)
            };
            // WPF flips IsChecked before Click, so the new state is passed on; an exception from
            // set is swallowed and the button keeps its flipped state.
            button.Click += (_, _) =>
            {
                try
                {
                    set(button.IsChecked == true);
                }
                catch
                {
                }
            };
            ScreenFeaturesPanel.Children.Add(button);
            _screenFeatures.Add((button, get, set));
        }
        /// <summary>
        /// Loads the calibration switches and ICC list from AppConfig with the sync flag raised,
        /// and the finally block lowers it even if loading throws.
        /// </summary>
        private void LoadCalibrationSettings()
        {
            _syncingCalibrationUi = true;
            try
            {
                CalibrationStartupSwitch.IsChecked = AppConfig.Is("calib_apply_on_startup");
                CalibrationCustomSwitch.IsChecked = AppConfig.Is("calib_custom_on");
                RefreshIccList();
            }
            finally
            {
                _syncingCalibrationUi = false;
            }
        }

        /// <summary>
        /// Refills the combo from the custom ICC folder and selects the stored path; if that path
        /// is not listed, nothing is selected.
        /// </summary>
        private void RefreshIccList()
        {
            CalibrationIccCombo.Items.Clear();
            foreach (var path in IccHelper.ListCustomIccFiles())
                CalibrationIccCombo.Items.Add(path);
            var selected = AppConfig.GetString("calib_custom_icc", null) ?? "";
            var index = CalibrationIccCombo.Items.IndexOf(selected);
            if (index >= 0)
                CalibrationIccCombo.SelectedIndex = index;
        }

        /// <summary>
        /// Without the backend, a local calibration is tried only when a factory or custom ICC file
        /// exists; otherwise the click is undone and a status message shown.
        /// </summary>
        private async void ScreenCalibrationToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!IsWideBackendConnected)
            {
                var canUseLocalIcc = IccHelper.HasFactoryIccFile() || IccHelper.ListCustomIccFiles().Count > 0;
                if (canUseLocalIcc && _owner != null)
                {
                    // On failure the click is reverted so the toggle keeps showing the state that
                    // is really applied.
                    if (!await _owner.SetLocalCalibrationEnabledAsync(ScreenCalibrationToggle.IsChecked == true))
                    {
                        ScreenCalibrationToggle.IsChecked = !(ScreenCalibrationToggle.IsChecked == true);
                        StatusText.Text = WpfStrings.DisplayCalibrationFailed;
                    }
                    BuildCalibrationOptions();
                    return;
                }

                // ! binds before ==, so this reads (!IsChecked) == true and turns a just-checked
                // toggle back off and an unchecked one back on.
                ScreenCalibrationToggle.IsChecked = !ScreenCalibrationToggle.IsChecked == true;
                StatusText.Text = WpfStrings.StatusCalibrationNeedsBackend;
                return;
            }
            // With the backend connected, the request goes through _owner and the option row is
            // rebuilt, as the option list may differ between on and off.
            _owner?.WideSetCalibrationEnabled(ScreenCalibrationToggle.IsChecked == true);
            BuildCalibrationOptions();
        }

        /// <summary>
        /// The effect toggle has no local fallback: without the backend the click is always
        /// reverted.
        /// </summary>
        private void ScreenEffectToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!IsWideBackendConnected)
            {
                ScreenEffectToggle.IsChecked = !ScreenEffectToggle.IsChecked == true;
                StatusText.Text = WpfStrings.StatusEffectNeedsBackend;
                return;
            }
            _owner?.WideSetDisplayEffectEnabled(ScreenEffectToggle.IsChecked == true);
            BuildEffectOptions();
        }

        /// <summary>
        /// Toggles the settings panel and reloads the stored values each time it opens, so edits
        /// made elsewhere show up.
        /// </summary>
        private void ScreenCalibrationSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var opening = ScreenCalibrationSettingsPanel.Visibility != Visibility.Visible;
            ScreenCalibrationSettingsPanel.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
            if (opening) LoadCalibrationSettings();
            if (!IsWideBackendConnected && opening)
                StatusText.Text = WpfStrings.StatusCalibrationSettingsNeedsBackend;
        }

        /// <summary>
        /// Ignored while controls are set from code; otherwise stores the switch as 1 or 0 and
        /// flushes at once.
        /// </summary>
        private void CalibrationStartupSwitch_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingCalibrationUi) return;
            AppConfig.Set("calib_apply_on_startup", CalibrationStartupSwitch.IsChecked == true ? 1 : 0);
            AppConfig.Flush();
        }

        /// <summary>
        /// Stores the custom-calibration switch and enables the ICC combo to match.
        /// </summary>
        private void CalibrationCustomSwitch_Click(object sender, RoutedEventArgs e)
        {
            if (_syncingCalibrationUi) return;
            var enabled = CalibrationCustomSwitch.IsChecked == true;
            AppConfig.Set("calib_custom_on", enabled ? 1 : 0);
            AppConfig.Flush();
            CalibrationIccCombo.IsEnabled = enabled;
            if (!enabled)
            {
                // Turning custom calibration off clears all ICC profiles on a background thread
                // without waiting for it.
                _ = Task.Run(() => IccHelper.ClearAllIcc());
                // A stored calib_mode of 999 is moved to 1 when the custom switch goes off; other
                // modes are kept.
                if (AppConfig.Get("calib_mode", -1) == 999)
                {
                    AppConfig.Set("calib_mode", 1);
                    AppConfig.Flush();
                }
            }
            // Lets _owner rebuild its calibration tiers for the new switch state before the option
            // buttons are rebuilt.
            _owner?.WideSyncCustomCalibrationTiers();
            BuildCalibrationOptions();
        }

        /// <summary>
        /// Handles picking a custom ICC: stores it, tells _owner, then compares the calibration
        /// state before and after to choose a status message.
        /// </summary>
        private async void CalibrationIccCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns while controls are being set from code or when nothing usable is selected.
            if (_syncingCalibrationUi || CalibrationIccCombo.SelectedItem is not string path || string.IsNullOrWhiteSpace(path))
                return;
            if (CalibrationCustomSwitch.IsChecked != true)
            {
                StatusText.Text = WpfStrings.StatusCalibrationSettingsNeedsEnable;
                return;
            }
            if (_owner is null) return;

            AppConfig.Set("calib_custom_icc", path);
            AppConfig.Flush();
            var before = _owner.WideCalibration();
            var wasOn = before.On;
            // Option index 1 is read as the custom ICC slot; with one option or fewer the generic
            // custom label is used instead, both before and after.
            var oldIcc = before.Options.Length > 1 ? before.Options[1].Name : WpfStrings.DisplayCalibrationCustomChoice;
            _syncingCalibrationUi = true;
            try
            {
                _owner.NotifyCustomCalibrationChanged();
            }
            finally
            {
                _syncingCalibrationUi = false;
            }
            // Gives _owner 260 ms to apply the new profile before the state is read again.
            await Task.Delay(TimeSpan.FromMilliseconds(260));

            var after = _owner.WideCalibration();
            var newIcc = after.Options.Length > 1 ? after.Options[1].Name : WpfStrings.DisplayCalibrationCustomChoice;
            string message;
            // Same path before and after: only a note is shown. Otherwise: on before and after
            // means replaced; on before but off after means applying the new file failed; off
            // before gives the note.
            if (IccHelper.PathEquals(oldIcc, newIcc))
            {
                ScreenCalibrationToggle.IsChecked = after.On;
                message = WpfStrings.DisplayCalibrationPickNote;
            }
            else
            {
                ScreenCalibrationToggle.IsChecked = after.On;
                message = wasOn && after.On
                    ? WpfStrings.Format(WpfStrings.DisplayCalibrationReplaced, Path.GetFileName(oldIcc), Path.GetFileName(newIcc))
                    : wasOn
                        ? WpfStrings.Format(WpfStrings.DisplayCalibrationReplaceApplyFailed, Path.GetFileName(newIcc), Path.GetFileName(oldIcc))
                        : WpfStrings.DisplayCalibrationPickNote;
            }
            BuildCalibrationOptions();
            // A non-empty import summary is appended after " / ".
            var importSummary = IccHelper.BuildCalibrationImportSummary(_owner.LastCalibrationImport);
            if (!string.IsNullOrWhiteSpace(importSummary))
                message = message + " / " + importSummary;
            // A failed import replaces the whole message with the failure detail.
            StatusText.Text = _owner.LastCalibrationImport?.Success == false
                ? WpfStrings.Format(WpfStrings.DisplayCalibrationActionFailed, Localization.DisplayMessage(_owner.LastCalibrationImport.Detail))
                : message;
            // Reselects the stored path in case rebuilding changed the combo selection.
            CalibrationIccCombo.SelectedItem = AppConfig.GetString("calib_custom_icc");
        }

        /// <summary>
        /// Copies a chosen ICC or ICM file into the custom store; an empty result from ImportIcc
        /// means the import failed.
        /// </summary>
        private void CalibrationImportIcc_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = WpfStrings.L("ICC 配置文件|*.icc;*.icm|所有文件|*.*", "ICC profiles|*.icc;*.icm|All files|*.*"),
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(this) != true) return;
            var imported = IccHelper.ImportIcc(dialog.FileName);
            if (string.IsNullOrWhiteSpace(imported))
            {
                StatusText.Text = WpfStrings.MainWindow_xaml_Text_15;
                return;
            }
            AppConfig.Set("calib_custom_icc", imported);
            AppConfig.Flush();
            // The sync flag keeps the combo handler from running its before/after comparison while
            // the list is refilled and the new file selected.
            _syncingCalibrationUi = true;
            try
            {
                RefreshIccList();
                var index = CalibrationIccCombo.Items.IndexOf(imported);
                if (index >= 0) CalibrationIccCombo.SelectedIndex = index;
                _owner!.NotifyCustomCalibrationChanged();
            }
            finally
            {
                _syncingCalibrationUi = false;
            }
        }


        /// <summary>
        /// The editor needs the backend; opening it builds the sliders for the selected mode,
        /// closing just hides it.
        /// </summary>
        private void ScreenEffectEditButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsWideBackendConnected)
            {
                StatusText.Text = WpfStrings.StatusScreenEffectEditorNeedsBackend;
                return;
            }
            var opening = ScreenEffectEditorPanel.Visibility != Visibility.Visible;
            ScreenEffectEditorPanel.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
            if (opening) BuildEffectEditor();
        }

        /// <summary>
        /// Rebuilds the sliders for the current effect mode, using the profile stored on the probed
        /// hardware if present, else the default for that mode.
        /// </summary>
        private void BuildEffectEditor()
        {
            ScreenEffectSliderPanel.Children.Clear();
            _effectSliders.Clear();
            _effectValues.Clear();
            if (_owner == null) return;
            _currentEffectMode = _owner.WideSelectedDisplayEffectMode();
            DisplayEffectProfile? profile = null;
            if (_probe?.Hw != null && _probe.Hw.DisplayEffectProfiles.TryGetValue(_currentEffectMode, out var p)) profile = p;
            profile ??= WpfBackend.DefaultColorEffectProfile(_currentEffectMode);
            AddEffectRow("brightness", WpfStrings.L("亮度", "Brightness"), 0, 100, profile.Brightness, v => v + "%");
            // ColorTemp is divided by 100 as an int, so 6550 becomes 65 and shows as "6500K".
            AddEffectRow("colortemp", WpfStrings.L("色温", "Color temp"), 30, 100, profile.ColorTemp / 100, v => (v * 100) + "K");
            // Fractional fields are scaled to ints: VibrantValue 1.2 gives 12 and shows "1.2";
            // Gamma 1.0 gives 100 and shows "1.00"; Contrast uses the same ×10 scale.
            AddEffectRow("saturation", WpfStrings.L("饱和度", "Saturation"), 5, 25, (int)Math.Round(profile.VibrantValue * 10f), v => (v * 0.1).ToString("0.0"));
            AddEffectRow("gamma", WpfStrings.L("伽玛", "Gamma"), 50, 200, (int)Math.Round(profile.Gamma * 100f), v => (v * 0.01).ToString("0.00"));
            AddEffectRow("r", WpfStrings.L("红", "Red"), 0, 255, (int)profile.ColorR, v => v.ToString());
            AddEffectRow("g", WpfStrings.L("绿", "Green"), 0, 255, (int)profile.ColorG, v => v.ToString());
            AddEffectRow("b", WpfStrings.L("蓝", "Blue"), 0, 255, (int)profile.ColorB, v => v.ToString());
            AddEffectRow("contrast", WpfStrings.L("对比度", "Contrast"), 5, 20, (int)Math.Round(profile.Constrast * 10f), v => (v * 0.1).ToString("0.0"));
        }

        /// <summary>
        /// Adds one labeled slider row with 64-pixel label, stretching slider and 48-pixel value
        /// columns, and registers the slider and value text under key, so a repeated key replaces
        /// the earlier entries.
        /// </summary>
        private void AddEffectRow(string key, string label, int min, int max, int value, Func<int, string> format)
        {
            var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            row.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("MutedText"), VerticalAlignment = VerticalAlignment.Center });
            // Snapping with tick 1 keeps the slider on whole steps in the scaled units.
            var slider = new Slider { Style = (Style)FindResource("RoundSlider"), Minimum = min, Maximum = max, Value = value, IsSnapToTickEnabled = true, TickFrequency = 1, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(slider, 1);
            row.Children.Add(slider);
            var valueText = new TextBlock { Text = format(value), TextAlignment = System.Windows.TextAlignment.Right, Style = (Style)FindResource("MutedText"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(valueText, 2);
            row.Children.Add(valueText);
            // The value text always follows the slider; a commit is only scheduled when the sync
            // flag is down and the timer exists, and stopping then starting restarts the 250 ms
            // wait.
            slider.ValueChanged += (_, e) =>
            {
                valueText.Text = format((int)Math.Round(e.NewValue));
                if (_syncingScreenEffect || _effectCommitTimer == null) return;
                _effectCommitTimer.Stop();
                _effectCommitTimer.Start();
            };
            _effectSliders[key] = slider;
            _effectValues[key] = valueText;
            ScreenEffectSliderPanel.Children.Add(row);
        }

        /// <summary>
        /// Reads a slider back in its scaled int units, rounded; an unknown key gives 0.
        /// </summary>
        private int EffectValue(string key) => _effectSliders.TryGetValue(key, out var slider) ? (int)Math.Round(slider.Value) : 0;

    }
}
