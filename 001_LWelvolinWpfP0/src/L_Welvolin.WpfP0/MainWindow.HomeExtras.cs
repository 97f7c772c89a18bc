/*
 * Builds the home page's battery card and display controls in code, reading current state from
 * _owner through tuple-returning Wide* calls and wiring each control to send user changes back
 * through matching Wide* or Set* calls. The battery card gets an info line, a three-way mode
 * segment, and, depending on the owner's flags, charge-limit fields, an experiment switch and a
 * limit slider with a pin row. All of this is placed beside a drawn battery icon inside
 * BatteryCardHost. The display section gets resolution text, refresh-rate buttons, a brightness
 * slider, an optional auto-refresh switch and a MiniLED/Overdrive row. Created controls are kept
 * in fields so other members can update them later, and old content is cleared or replaced first,
 * so a rebuild replaces controls instead of duplicating them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace L_Welvolin.WpfP0
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds the battery card and the display section from the owner's current state. Order
        /// matters in two places: previous display content is removed before new rows are added,
        /// and the display-row fields are assigned only at the end, once the row is in the panel.
        /// </summary>
        private void BuildHomeExtras()
        {
            // With no owner nothing is built or cleared, so whatever an earlier call produced
            // stays on screen.
            if (_owner == null) return;

            // The tuple holds the info text (Item1), the mode index compared against the button
            // indexes 0 to 2 (Item2), and the charge-limit text (Item3).
            var info = _owner.WideBattery();
            var infoText = info.Item1;
            var mode = info.Item2;
            var limit = info.Item3;

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = WpfP0.Resources.WpfStrings.MainWindow_xaml_Text_10, Style = (Style)FindResource("CardTitle") });
            _batteryInfoText = new TextBlock { Text = infoText, Style = (Style)FindResource("MutedText"), Margin = new Thickness(0, 4, 0, 8) };
            panel.Children.Add(_batteryInfoText);

            // The click handlers loop over this list, so buttons from a previous build must be
            // dropped or they would still be toggled, although they are no longer shown.
            _batteryModeButtons.Clear();
            var modePanel = new StackPanel { Orientation = Orientation.Horizontal };
            string[] labels = { WpfP0.Resources.WpfStrings.BatteryLong, WpfP0.Resources.WpfStrings.BatteryBalanced, WpfP0.Resources.WpfStrings.BatteryWorkstation };
            for (int i = 0; i < labels.Length; i++)
            {
                // Each handler needs its own copy of the index. The loop variable is shared by all
                // closures and ends at 3, which would make every button send mode 3 and index past
                // the end of labels.
                int target = i;
                var button = new ToggleButton
                {
                    Content = labels[i],
                    Style = (Style)FindResource("SegmentButton"),
                    IsChecked = mode == i,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                // Makes the toggle buttons act as a single choice. A ToggleButton flips itself on
                // click, so clicking the already checked one would uncheck it, but the loop checks
                // it again and unchecks every other button.
                button.Click += (_, _) =>
                {
                    foreach (var b in _batteryModeButtons)
                        b.IsChecked = ReferenceEquals(b, button);
                    // Sends the button's position, for example 1 for the balanced label, then
                    // shows that label in the status bar.
                    _owner?.WideSetBatteryMode(target);
                    StatusText.Text = WpfP0.Resources.WpfStrings.MainWindow_xaml_Text_11 + labels[target];
                };
                modePanel.Children.Add(button);
                _batteryModeButtons.Add(button);
            }
            // The mode row is always built and stored, even when collapsed, so other code can show
            // it later through _batteryModePanel without rebuilding.
            modePanel.Visibility = _owner.WideBatteryModeVisible ? Visibility.Visible : Visibility.Collapsed;
            _batteryModePanel = modePanel;
            panel.Children.Add(modePanel);

            // Charge-limit controls are created only when the owner reports them visible.
            // Otherwise _chargeLimitText, _chargeLimitSwitch, _chargeLow, _chargeHigh and
            // _chargeStatus are not reassigned here.
            if (_owner.WideChargeLimitVisible)
            {
                _chargeLimitText = new TextBlock
                {
                    Text = limit,
                    Style = (Style)FindResource("MutedText"),
                    Margin = new Thickness(0, 8, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                panel.Children.Add(_chargeLimitText);

                // Five values: enabled flag, low and high thresholds as text, status text, and the
                // experiment switch state used below.
                var chargeState = _owner.WideChargeLimit();
                var enabled = chargeState.Item1;
                var lowValue = chargeState.Item2;
                var highValue = chargeState.Item3;
                var statusValue = chargeState.Item4;
                var experimentEnabled = chargeState.Item5;

                _chargeLimitSwitch = new CheckBox
                {
                    Content = WpfP0.Resources.WpfStrings.MainWindow_xaml_Content,
                    Style = (Style)FindResource("HeaderSwitch"),
                    IsChecked = enabled,
                    Margin = new Thickness(0, 8, 8, 0)
                };
                // The switch sends only the on/off state. The thresholds in the text boxes are
                // sent only by the apply button.
                _chargeLimitSwitch.Click += (_, _) => _owner.WideSetChargeLimitEnabled(_chargeLimitSwitch.IsChecked == true);
                _chargeLow = new TextBox { Text = lowValue, Width = 46, Height = 26, Margin = new Thickness(0, 8, 6, 0), VerticalContentAlignment = VerticalAlignment.Center };
                _chargeHigh = new TextBox { Text = highValue, Width = 46, Height = 26, Margin = new Thickness(0, 8, 6, 0), VerticalContentAlignment = VerticalAlignment.Center };
                var apply = new Button
                {
                    Content = WpfP0.Resources.WpfStrings.MainWindow_xaml_Content_2,
                    Style = (Style)FindResource("FlatButton"),
                    Margin = new Thickness(0, 8, 0, 0)
                };
                // Both box texts are passed exactly as typed. No parsing or range check happens
                // here.
                apply.Click += (_, _) => _owner.WideApplyChargeLimit(_chargeLow.Text, _chargeHigh.Text);

                var limitPanel = new StackPanel { Orientation = Orientation.Horizontal };
                limitPanel.Children.Add(_chargeLimitSwitch);
                limitPanel.Children.Add(new TextBlock { Text = WpfP0.Resources.WpfStrings.MainWindow_xaml_Text_12, Style = (Style)FindResource("MutedText"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 4, 0) });
                limitPanel.Children.Add(_chargeLow);
                limitPanel.Children.Add(new TextBlock { Text = WpfP0.Resources.WpfStrings.MainWindow_xaml_Text_13, Style = (Style)FindResource("MutedText"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 4, 0) });
                limitPanel.Children.Add(_chargeHigh);
                limitPanel.Children.Add(apply);
                panel.Children.Add(limitPanel);

                _chargeStatus = new TextBlock
                {
                    Text = statusValue,
                    Style = (Style)FindResource("MutedText"),
                    Margin = new Thickness(0, 6, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                panel.Children.Add(_chargeStatus);
                // Read once and used for both blocks below, so the experiment switch and the
                // slider always appear together under the charge-limit controls.
                var supportsExperiment = _owner.WideChargeExperimentSupported;
                if (supportsExperiment)
                {
                    var experimentPanel = new StackPanel { Orientation = Orientation.Horizontal };
                    // Each click sends the new experiment state, then calls
                    // UpdateChargeSliderVisibility so the slider can appear or hide without a
                    // rebuild.
                    var experimentBox = new CheckBox
                    {
                        Content = WpfP0.Resources.WpfStrings.MainWindow_xaml_Content_3,
                        Style = (Style)FindResource("HeaderSwitch"),
                        IsChecked = experimentEnabled,
                        Margin = new Thickness(0, 8, 16, 0)
                    };
                    experimentBox.Click += (_, _) =>
                    {
                        _owner.WideSetChargeExperiment(experimentBox.IsChecked == true);
                        UpdateChargeSliderVisibility();
                    };
                    _chargeExperiment = experimentBox;
                    experimentPanel.Children.Add(experimentBox);
                    panel.Children.Add(experimentPanel);
                }
                if (supportsExperiment)
                {
                    // Item1 decides whether the slider, its percent text and the pin row start
                    // visible. Item2 is the starting value within the 40 to 100 range set below.
                    var sliderState = _owner.WideBatteryLimitSlider();
                    var sliderVisibility = sliderState.Item1;
                    var sliderValue = sliderState.Item2;
                    _chargeSlider = new Slider
                    {
                        Minimum = 40,
                        Maximum = 100,
                        Value = sliderValue,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 0),
                        Style = (Style)FindResource("RoundSlider"),
                        Visibility = sliderVisibility ? Visibility.Visible : Visibility.Collapsed
                    };
                    // When _syncingChargeSlider is set, the value change is taken as coming from
                    // code, and neither the owner nor the text is updated. A user drag to 79.6 is
                    // rounded, sent as 80 and shown as "80%".
                    _chargeSlider.ValueChanged += (_, _) =>
                    {
                        if (_syncingChargeSlider)
                            return;
                        _owner.WideSetBatteryLimitSlider((int)Math.Round(_chargeSlider.Value));
                        if (_chargeSliderText != null)
                            _chargeSliderText.Text = ((int)Math.Round(_chargeSlider.Value)) + "%";
                    };
                    _chargeSliderText = new TextBlock
                    {
                        Text = sliderValue + "%",
                        Style = (Style)FindResource("MutedText"),
                        Width = 46,
                        VerticalAlignment = VerticalAlignment.Center,
                        Visibility = sliderVisibility ? Visibility.Visible : Visibility.Collapsed
                    };
                    // The star column lets the slider take all the spare width, while the auto
                    // column keeps the 46-wide percent text at the right edge.
                    var slider = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                    slider.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    slider.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    Grid.SetColumn(_chargeSliderText, 1);
                    slider.Children.Add(_chargeSlider);
                    slider.Children.Add(_chargeSliderText);
                    panel.Children.Add(slider);
                    // The pin row gets the same starting visibility flag as the slider.
                    panel.Children.Add(CreateChargeGatePinRow(sliderVisibility));
                }
            }
            else if (_owner.WideChargeExperimentSupported)
            {
                // Used when charge-limit controls are hidden but the experiment is supported.
                // WideChargeLimit is not called on this path, so the switch's starting state comes
                // from the slider tuple's Item1.
                var experimentPanel = new StackPanel { Orientation = Orientation.Horizontal };
                var experimentBox = new CheckBox
                {
                    Content = WpfP0.Resources.WpfStrings.MainWindow_xaml_Content_3,
                    Style = (Style)FindResource("HeaderSwitch"),
                    IsChecked = _owner.WideBatteryLimitSlider().Item1,
                    Margin = new Thickness(0, 8, 16, 0)
                };
                experimentBox.Click += (_, _) =>
                {
                    _owner.WideSetChargeExperiment(experimentBox.IsChecked == true);
                    UpdateChargeSliderVisibility();
                };
                _chargeExperiment = experimentBox;
                experimentPanel.Children.Add(experimentBox);
                panel.Children.Add(experimentPanel);
            }
            // This condition matches the else-if branch above, so here the slider follows the
            // experiment switch in the same order as in the charge-limit path. The slider block is
            // built the same way and has the same _syncingChargeSlider guard.
            if (!_owner.WideChargeLimitVisible && _owner.WideChargeExperimentSupported)
            {
                var sliderState = _owner.WideBatteryLimitSlider();
                var sliderVisibility = sliderState.Item1;
                var sliderValue = sliderState.Item2;
                _chargeSlider = new Slider
                {
                    Minimum = 40,
                    Maximum = 100,
                    Value = sliderValue,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    Style = (Style)FindResource("RoundSlider"),
                    Visibility = sliderVisibility ? Visibility.Visible : Visibility.Collapsed
                };
                _chargeSlider.ValueChanged += (_, _) =>
                {
                    if (_syncingChargeSlider)
                        return;
                    _owner.WideSetBatteryLimitSlider((int)Math.Round(_chargeSlider.Value));
                    if (_chargeSliderText != null)
                        _chargeSliderText.Text = ((int)Math.Round(_chargeSlider.Value)) + "%";
                };
                _chargeSliderText = new TextBlock
                {
                    Text = sliderValue + "%",
                    Style = (Style)FindResource("MutedText"),
                    Width = 46,
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = sliderVisibility ? Visibility.Visible : Visibility.Collapsed
                };
                var slider = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                slider.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                slider.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(_chargeSliderText, 1);
                slider.Children.Add(_chargeSlider);
                slider.Children.Add(_chargeSliderText);
                panel.Children.Add(slider);
                panel.Children.Add(CreateChargeGatePinRow(sliderVisibility));
            }

            // Battery icon on the left, card content on the right.
            var batteryLayout = new Grid();
            batteryLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            batteryLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The icon is drawn from borders: a 32x20 outlined body holding an 18x12 accent-filled
            // block on its left, plus a 4x8 tip on the right. The Viewbox scales this 48x48 grid.
            // The fill size is fixed here and does not follow the battery data.
            var iconGrid = new Grid { Width = 48, Height = 48 };
            var batteryBody = new Border
            {
                Width = 32,
                Height = 20,
                CornerRadius = new CornerRadius(5),
                BorderBrush = (Brush)FindResource("MutedBrush"),
                BorderThickness = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
                Child = new Border
                {
                    Width = 18,
                    Height = 12,
                    CornerRadius = new CornerRadius(2),
                    Background = (Brush)FindResource("AccentBrush"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(3, 0, 0, 0)
                }
            };
            var batteryTip = new Border
            {
                Width = 4,
                Height = 8,
                CornerRadius = new CornerRadius(2),
                Background = (Brush)FindResource("MutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            iconGrid.Children.Add(batteryBody);
            iconGrid.Children.Add(batteryTip);
            var batteryIcon = new Viewbox
            {
                Width = 48,
                Height = 48,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = iconGrid
            };
            // The icon sits in the auto-width column 0 and the card content fills the star column
            // 1.
            Grid.SetColumn(panel, 1);
            batteryLayout.Children.Add(batteryIcon);
            batteryLayout.Children.Add(panel);

            // Assigning Content replaces any card built by an earlier call.
            BatteryCardHost.Content = new Border
            {
                Style = (Style)FindResource("Card"),
                Margin = new Thickness(0),
                Child = batteryLayout
            };

            // --- Home display module ---
            var display = _owner.WideDisplay();
            // Item1 is the resolution text, Item2 the current refresh rate, Item4 the starting
            // state of the auto-refresh switch, and Item5 the brightness from 0 to 100.
            var resolution = display.Item1;
            var currentRate = display.Item2;
            var screenVisible = display.Item4;
            var brightness = display.Item5;

            DisplayInfoText.Text = resolution;

            // Clear anything previously added to the details row (refresh-rate buttons + brightness row).
            DisplayDetailsPanel.Children.Clear();
            // Set false while the old MiniLED row is gone and back to true only once the new row
            // has been added at the end.
            _miniledRowAdded = false;
            // Remove any old auto-refresh switch hosted in the info row (keep the resolution TextBlock).
            for (int i = DisplayInfoRow.Children.Count - 1; i >= 0; i--)
                if (!ReferenceEquals(DisplayInfoRow.Children[i], DisplayInfoText))
                    DisplayInfoRow.Children.RemoveAt(i);

            // Refresh-rate buttons are added first, so they sit above the brightness and MiniLED
            // rows added later.
            BuildRefreshRateButtons(_owner.WideRefreshRates(), currentRate);

            // Brightness 0-100.
            var briPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            briPanel.Children.Add(new TextBlock { Text = WpfP0.Resources.WpfStrings.Brightness, Style = (Style)FindResource("MutedText"), Width = 54, VerticalAlignment = VerticalAlignment.Center });
            // Every value change, including each step of a drag and any value set from code,
            // updates the percent text and sends the rounded value, so 42.5 becomes 42 (Math.Round
            // rounds halves to even).
            _displayBrightness = new Slider { Minimum = 0, Maximum = 100, Value = brightness, Width = 220, Style = (Style)FindResource("RoundSlider") };
            _displayBrightness.ValueChanged += (_, _) =>
            {
                var pct = (int)Math.Round(_displayBrightness.Value);
                if (_displayBrightnessText != null) _displayBrightnessText.Text = pct + "%";
                _owner?.WideSetBrightness(pct);
            };
            _displayBrightnessText = new TextBlock { Text = brightness + "%", Style = (Style)FindResource("MutedText"), Width = 46, TextAlignment = TextAlignment.Right };
            briPanel.Children.Add(_displayBrightness);
            briPanel.Children.Add(_displayBrightnessText);

            // Cleared first so that when auto refresh is unsupported, the field does not keep the
            // switch just removed from the info row.
            _autoRefresh = null;
            if (_owner.SupportsAutoRefresh)
            {
                _autoRefresh = new CheckBox
                {
                    Content = WpfP0.Resources.WpfStrings.MainWindow_xaml_Content_5,
                    Style = (Style)FindResource("HeaderSwitch"),
                    IsChecked = screenVisible,
                    Margin = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(_autoRefresh, 1);
                DisplayInfoRow.Children.Add(_autoRefresh);
                _autoRefresh.Click += (_, _) => _owner?.WideSetAutoRefresh(_autoRefresh.IsChecked == true);
            }

            DisplayDetailsPanel.Children.Add(briPanel);

            // MiniLED / Overdrive module
            var displayBlock = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var miniledLabel = new TextBlock { 
                Text = WpfP0.Resources.WpfStrings.L("MiniLED 分区控光", "MiniLED local dimming"), 
                Style = (Style)FindResource("MutedText"), 
                Width = 110, 
                VerticalAlignment = VerticalAlignment.Center 
            };
            displayBlock.Children.Add(miniledLabel);

            var miniled = new CheckBox
            {
                Content = WpfP0.Resources.WpfStrings.L("开启", "On"),
                Style = (Style)FindResource("HeaderSwitch"),
                IsChecked = _owner.MiniledOn,
                IsEnabled = _owner.SupportsMiniled,
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Sends the requested state and, if the owner reports failure, resets the switch to
            // the owner's MiniledOn value. The switch stays enabled while waiting, so further
            // clicks can start overlapping requests.
            miniled.Click += async (_, _) =>
            {
                var on = miniled.IsChecked == true;
                if (!await _owner.SetMiniledAsync(on))
                {
                    miniled.IsChecked = _owner.MiniledOn;
                }
            };
            displayBlock.Children.Add(miniled);

            var overdriveLabelSep = new TextBlock { Text = string.Empty, Style = (Style)FindResource("MutedText"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), Visibility = Visibility.Collapsed };
            displayBlock.Children.Add(overdriveLabelSep);

            var overdriveLabel = new TextBlock
            {
                Text = "Overdrive",
                Style = (Style)FindResource("MutedText"),
                Margin = new Thickness(22, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            displayBlock.Children.Add(overdriveLabel);

            var overdrive = new CheckBox
            {
                Content = WpfP0.Resources.WpfStrings.L("开启", "On"),
                Style = (Style)FindResource("HeaderSwitch"),
                IsChecked = _owner.LcdOverdrive,
                IsEnabled = _owner.SupportsLcdOverdrive,
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // An unsupported device just reverts the click. Otherwise the switch is disabled
            // during the request to block overlapping clicks, reverted to LcdOverdrive on a false
            // result, and re-enabled in finally according to support, even if the call throws.
            overdrive.Click += async (_, _) =>
            {
                if (!_owner.SupportsLcdOverdrive)
                {
                    overdrive.IsChecked = _owner.LcdOverdrive;
                    return;
                }
                var on = overdrive.IsChecked == true;
                overdrive.IsEnabled = false;
                try
                {
                    if (!await _owner.SetOverdriveAsync(on))
                    {
                        overdrive.IsChecked = _owner.LcdOverdrive;
                    }
                }
                finally
                {
                    overdrive.IsEnabled = _owner.SupportsLcdOverdrive;
                }
            };
            displayBlock.Children.Add(overdrive);

            var overdriveUnavailable = new TextBlock
            {
                Text = _owner.SupportsLcdOverdrive ? string.Empty : WpfP0.Resources.WpfStrings.L("无DLL, 无效", "No DLL, unavailable"),
                Style = (Style)FindResource("MutedText"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            displayBlock.Children.Add(overdriveUnavailable);

            // Each control is shown only when its feature is supported. The overdrive label keeps
            // a 22 left margin as a gap after the MiniLED switch, or 0 when it starts the row. The
            // whole row collapses when neither feature is supported, for example when the device
            // has MiniLED but no overdrive.
            var supportsMiniled = _owner.SupportsMiniled;
            var supportsOverdrive = _owner.SupportsLcdOverdrive;
            miniledLabel.Visibility = supportsMiniled ? Visibility.Visible : Visibility.Collapsed;
            miniled.Visibility = supportsMiniled ? Visibility.Visible : Visibility.Collapsed;
            overdriveLabelSep.Visibility = Visibility.Collapsed;
            overdriveLabel.Visibility = supportsOverdrive ? Visibility.Visible : Visibility.Collapsed;
            overdrive.Visibility = supportsOverdrive ? Visibility.Visible : Visibility.Collapsed;
            overdriveUnavailable.Visibility = Visibility.Collapsed;
            overdriveLabel.Margin = supportsMiniled
                ? new Thickness(22, 0, 10, 0)
                : new Thickness(0, 0, 10, 0);
            displayBlock.Visibility = supportsMiniled || supportsOverdrive ? Visibility.Visible : Visibility.Collapsed;
            DisplayDetailsPanel.Children.Add(displayBlock);

            // Kept in fields so other members can update these switches, labels and the row after
            // this build.
            _miniledSwitch = miniled;
            _overdriveSwitch = overdrive;
            _miniledRowAdded = true;
            _displayToggleRow = displayBlock;
            _miniledLabel = miniledLabel;
            _overdriveLabel = overdriveLabel;
        }
    }
}
