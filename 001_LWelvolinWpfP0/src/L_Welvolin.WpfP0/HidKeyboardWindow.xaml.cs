/*
 * Lets the user pick and tune a per-key keyboard lighting effect held by a PerKeyRgbView and push
 * it to the device over HID. The constructor fills the controls from the view's current settings.
 * RefreshParams, with RefreshExtras and RefreshMultiColors, then shows only the rows the selected
 * mode uses and loads their values. Most edits stay in the controls or in _color until
 * Apply_Click, which copies them back through ApplyEffectParams and ApplyExtras, starts the mode
 * and saves. The input-source combo, the direction combo and the multi-color buttons write to the
 * view as soon as they change.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalleVel.Contracts;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using DColor = System.Drawing.Color;

namespace L_Welvolin.WpfP0
{
    /// <summary>
    /// 单键 RGB 特效设置（通过 HID 写入）
    /// </summary>
    public partial class HidKeyboardWindow : Window
    {
        private readonly PerKeyRgbView _rgb;
        /// <summary>
        /// Working color for the single-color modes (0, 3, 9). RefreshParams reloads it from the
        /// view, Color_Click replaces it, and it reaches the view only in ApplyEffectParams.
        /// </summary>
        private DColor _color = DColor.FromArgb(0, 120, 255);
        /// <summary>
        /// Effects offered in EffectCombo, in display order. SelectedMode falls back to the first
        /// entry, so this list is assumed to have at least one item.
        /// </summary>
        private readonly (int Mode, string Name)[] _effects;

        public HidKeyboardWindow(PerKeyRgbView rgb)
        {
            InitializeComponent();
            _rgb = rgb;
            // The catalog is filtered by the detected keyboard type, or by type 0 when no hardware
            // backend is present. The streamer's extra effects are then added at the end.
            _effects = LightingCatalog.VisibleHidEffects(WpfBackend.Hw?.Capabilities.KeyboardType ?? 0)
                .Concat(HidStreamerEffects.Extra).ToArray();

            PowerCheck.IsChecked = _rgb.KbPowerOn;
            InputSourceCombo.SelectedIndex = _rgb.UseGlobalInput ? 0 : 1;
            BrightnessSlider.Value = Math.Clamp(_rgb.Brightness, 0, 100);
            BrightnessText.Text = ((int)BrightnessSlider.Value) + "%";
            BrightnessSlider.ValueChanged += (_, e) => BrightnessText.Text = ((int)e.NewValue) + "%";

            // The loop has no break, so if several entries share KbHidMode the last one is
            // selected. With no match, the first effect stays selected.
            var sel = 0;
            for (int i = 0; i < _effects.Length; i++)
            {
                EffectCombo.Items.Add(new ComboBoxItem { Content = _effects[i].Name, Tag = _effects[i].Mode });
                if (_effects[i].Mode == _rgb.KbHidMode) sel = i;
            }
            EffectCombo.SelectedIndex = sel;

            var curFps = _rgb.TargetFps;
            // FPS items carry their value as a string Tag, so the current rate is compared as
            // text. If no tag equals TargetFps, the combo keeps its XAML default.
            foreach (ComboBoxItem item in FpsCombo.Items)
            {
                if (item.Tag as string == curFps.ToString()) { FpsCombo.SelectedItem = item; break; }
            }

            // Run once here so the rows match the initial effect before the window first renders.
            RefreshParams();
        }

        private static bool HasColor(int mode) => mode is 0 or 3 or 9;
        private static bool HasSpeed(int mode) => mode is 0 or 1 or 2 or 4 or 5 or 6 or 7 or 8;

        private void Effect_Changed(object sender, SelectionChangedEventArgs e) => RefreshParams();

        /// <summary>
        /// Rebuilds every mode-dependent row from the view's stored settings, so values the user
        /// changed but never applied are dropped when the effect changes. The selection is mapped
        /// to a local mode number first, and every mode check below uses that number.
        /// </summary>
        private void RefreshParams()
        {
            var mode = HidStreamerEffects.ToLocalModeFromSelection(SelectedMode);
            ColorRow.Visibility = HidStreamerEffects.HasColor(mode) ? Visibility.Visible : Visibility.Collapsed;
            SpeedRow.Visibility = HidStreamerEffects.HasSpeed(mode) ? Visibility.Visible : Visibility.Collapsed;
            bool isWave = mode == 1;
            DirectionRow.Visibility = isWave ? Visibility.Visible : Visibility.Collapsed;
            AngleRow.Visibility = isWave ? Visibility.Visible : Visibility.Collapsed;
            // The stored wave angle is snapped to the nearest of four direction entries within 45
            // degrees. For example, 200 is within 45 of 180, so index 1 is chosen. An exact 135
            // misses both 180 and 90 by a full 45 and falls to index 0, as does 0 or 350.
            if (isWave)
            {
                var a = Math.Abs(_rgb.WaveAngle - 180) < 45 ? 1
                      : Math.Abs(_rgb.WaveAngle - 90) < 45 ? 2
                      : Math.Abs(_rgb.WaveAngle - 270) < 45 ? 3 : 0;
                DirectionCombo.SelectedIndex = a;
            }

            // Each color mode keeps its own stored color: mode 0 uses the breath color, 3 the
            // reactive color, and any other color mode the static color.
            if (HidStreamerEffects.HasColor(mode))
            {
                _color = mode switch
                {
                    0 => _rgb.BreathColor,
                    3 => _rgb.ReactiveColor,
                    _ => _rgb.StaticColor
                };
                UpdateColorButton();
            }

            // Modes without their own speed value default to 5, and their range is 1 to 10.
            // Minimum is set before Maximum, and then the value is clamped again. A stored breath
            // speed of 45 therefore shows as 30, the top of mode 0's 1 to 30 range.
            int speed = mode switch
            {
                0 => _rgb.BreathSpeed, 1 => _rgb.WaveSpeed, 2 => _rgb.SparkleSpeed,
                4 => _rgb.WheelSpeed, 5 => _rgb.LightningSpeed, 6 => _rgb.FlameSpeed,
                7 => _rgb.RainSpeed, 8 => _rgb.MatrixSpeed, _ => 5
            };
            (int min, int max) = mode switch
            {
                0 => (1, 30), 1 => (1, 20), 2 => (1, 20), 3 => (5, 60),
                4 => (1, 20), 5 => (1, 20), 6 => (1, 20), 7 => (1, 20),
                8 => (1, 20), _ => (1, 10)
            };
            SpeedSlider.Minimum = min;
            SpeedSlider.Maximum = max;
            SpeedSlider.Value = Math.Clamp(speed, min, max);
            SpeedText.Text = ((int)SpeedSlider.Value).ToString();

            // The angle slider is loaded from the stored angle on every refresh, even when the
            // wave rows are hidden, so it always starts from the saved value.
            AngleSlider.Value = Math.Clamp(_rgb.WaveAngle, 0, 360);
            AngleText.Text = ((int)AngleSlider.Value) + "°";
            RefreshExtras(mode);
        }

        /// <summary>
        /// Shared setup for one extra slider row: caption, range, and a value clamped into that
        /// range. The value label shows the clamped value truncated to an integer.
        /// </summary>
        private void ConfigureExtra(Slider slider, TextBlock label, TextBlock value,
                                    string text, double min, double max, double current)
        {
            label.Text = text;
            slider.Minimum = min;
            slider.Maximum = max;
            slider.Value = Math.Clamp(current, min, max);
            value.Text = ((int)slider.Value).ToString();
        }

        /// <summary>
        /// Every extra row is hidden and the checkbox is cleared first. This keeps a previous
        /// mode's controls and tick state from showing under the new mode. Modes with no case here,
        /// such as wave (1), end with no extras.
        /// </summary>
        private void RefreshExtras(int mode)
        {
            Extra1Row.Visibility = Visibility.Collapsed;
            Extra2Row.Visibility = Visibility.Collapsed;
            Extra3Row.Visibility = Visibility.Collapsed;
            ExtraCheck.Visibility = Visibility.Collapsed;
            ExtraCheck.IsChecked = false;

            switch (mode)
            {
                case 0: // 呼吸
                    Extra1Row.Visibility = Visibility.Visible;
                    ConfigureExtra(Extra1Slider, Extra1Label, Extra1Text, WpfStrings.HidExtraSmooth,
                        2, 100, _rgb.BreathSmooth);
                    break;
                case 2: // 星光
                    Extra1Row.Visibility = Visibility.Visible;
                    ConfigureExtra(Extra1Slider, Extra1Label, Extra1Text, WpfStrings.HidExtraDensity,
                        1, 20, _rgb.SparkleDensity);
                    break;
                case 3: // 动感单色
                    Extra1Row.Visibility = Visibility.Visible;
                    // For the reactive mode, duration uses a 5 to 60 range, the same as the speed
                    // range RefreshParams sets for mode 3.
                    ConfigureExtra(Extra1Slider, Extra1Label, Extra1Text, WpfStrings.HidExtraDuration,
                        5, 60, _rgb.ReactiveDuration);
                    ExtraCheck.Visibility = Visibility.Visible;
                    ExtraCheck.Content = WpfStrings.HidKeyboardWindow_xaml_Content;
                    ExtraCheck.IsChecked = _rgb.ReactiveRandom;
                    break;
                case 4: // 炫彩
                    ExtraCheck.Visibility = Visibility.Visible;
                    ExtraCheck.Content = WpfStrings.HidKeyboardWindow_xaml_Content_2;
                    ExtraCheck.IsChecked = _rgb.WheelReverse;
                    break;
                case 5: // 闪电
                    Extra1Row.Visibility = Visibility.Visible;
                    ConfigureExtra(Extra1Slider, Extra1Label, Extra1Text, WpfStrings.HidExtraWidth,
                        1, 4, _rgb.LightningWidth);
                    Extra2Row.Visibility = Visibility.Visible;
                    ConfigureExtra(Extra2Slider, Extra2Label, Extra2Text, WpfStrings.HidExtraConcurrent,
                        1, 4, _rgb.LightningConcurrent);
                    Extra3Row.Visibility = Visibility.Visible;
                    ConfigureExtra(Extra3Slider, Extra3Label, Extra3Text, WpfStrings.HidExtraSmooth,
                        1, 40, _rgb.LightningSmooth);
                    break;
                case 6: // 火焰
                    Extra1Row.Visibility = Visibility.Visible;
                    ConfigureExtra(Extra1Slider, Extra1Label, Extra1Text, WpfStrings.HidExtraSmooth,
                        1, 40, _rgb.FlameSmooth);
                    break;
                case 7: // 矩阵雨
                    Extra1Row.Visibility = Visibility.Visible;
                    ConfigureExtra(Extra1Slider, Extra1Label, Extra1Text, WpfStrings.HidExtraDensity,
                        1, 5, _rgb.RainDensity);
                    break;
                case 8: // 数字雨
                    Extra1Row.Visibility = Visibility.Visible;
                    ConfigureExtra(Extra1Slider, Extra1Label, Extra1Text, WpfStrings.HidExtraDensity,
                        1, 5, _rgb.MatrixDensity);
                    Extra2Row.Visibility = Visibility.Visible;
                    ConfigureExtra(Extra2Slider, Extra2Label, Extra2Text, WpfStrings.HidExtraStyle,
                        0, 3, _rgb.MatrixStyle);
                    break;
                case 9: // 静态
                    Extra1Row.Visibility = Visibility.Visible;
                    ConfigureExtra(Extra1Slider, Extra1Label, Extra1Text, WpfStrings.HidExtraLayout,
                        0, 1, _rgb.StaticLayout);
                    break;
            }
            // Runs last so the multi-color rows are also reset for every mode change.
            RefreshMultiColors(mode);
        }

        /// <summary>
        /// Only modes 7, 8 and 9 use a color list. They allow up to 5, 3 and 10 colors and read
        /// from and write to the view's rain, matrix and static color arrays. Any other mode leaves
        /// both rows collapsed.
        /// </summary>
        private void RefreshMultiColors(int mode)
        {
            ColorCountRow.Visibility = Visibility.Collapsed;
            MultiColorPanel.Visibility = Visibility.Collapsed;
            if (mode == 7)
            {
                ColorCountRow.Visibility = Visibility.Visible;
                MultiColorPanel.Visibility = Visibility.Visible;
                ColorCountLabel.Text = WpfStrings.HidKeyboardWindow_xaml_Text;
                ColorCountSlider.Minimum = 1;
                ColorCountSlider.Maximum = 5;
                // Setting Value may raise ColorCount_Changed, which can rebuild the grid. The
                // explicit BuildMultiColors call right after makes sure the grid matches this
                // mode's array either way.
                ColorCountSlider.Value = Math.Clamp(_rgb.RainColorCount, 1, 5);
                MultiColorLabel.Text = WpfStrings.HidKeyboardWindow_xaml_Text_2;
                BuildMultiColors(_rgb.RainColors, 5);
            }
            else if (mode == 8)
            {
                ColorCountRow.Visibility = Visibility.Visible;
                MultiColorPanel.Visibility = Visibility.Visible;
                ColorCountLabel.Text = WpfStrings.HidKeyboardWindow_xaml_Text_3;
                ColorCountSlider.Minimum = 1;
                ColorCountSlider.Maximum = 3;
                ColorCountSlider.Value = Math.Clamp(_rgb.MatrixColorCount, 1, 3);
                MultiColorLabel.Text = WpfStrings.HidKeyboardWindow_xaml_Text_4;
                BuildMultiColors(_rgb.MatrixColors, 3);
            }
            else if (mode == 9)
            {
                ColorCountRow.Visibility = Visibility.Visible;
                MultiColorPanel.Visibility = Visibility.Visible;
                ColorCountLabel.Text = WpfStrings.HidKeyboardWindow_xaml_Text_5;
                ColorCountSlider.Minimum = 1;
                ColorCountSlider.Maximum = 10;
                ColorCountSlider.Value = Math.Clamp(_rgb.StaticZones, 1, 10);
                MultiColorLabel.Text = WpfStrings.HidKeyboardWindow_xaml_Text_6;
                BuildMultiColors(_rgb.StaticColors, 10);
            }
        }

        /// <summary>
        /// Replaces the grid with one button per visible color. The count is the color-count slider
        /// clamped to 1..max. The array index is clamped to the array's bounds, so a 3-entry array
        /// shown with 5 buttons repeats its last color on buttons 3 and 4.
        /// </summary>
        private void BuildMultiColors(DColor[] colors, int max)
        {
            MultiColorGrid.Children.Clear();
            int display = Math.Clamp((int)ColorCountSlider.Value, 1, max);
            for (int i = 0; i < display; i++)
            {
                // The loop index is copied and stored in Tag. MultiColor_Click reads the Tag to
                // know which array slot a button edits.
                int idx = i;
                var c = colors[Math.Clamp(idx, 0, colors.Length - 1)];
                var btn = new Button
                {
                    Height = 26,
                    Margin = new Thickness(2),
                    Padding = new Thickness(0),
                    Tag = idx,
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B)),
                    ToolTip = $"#{c.R:X2}{c.G:X2}{c.B:X2}"
                };
                btn.Click += MultiColor_Click;
                MultiColorGrid.Children.Add(btn);
            }
        }

        /// <summary>
        /// The null checks cover calls that come before the named elements exist, since a slider
        /// can raise ValueChanged while InitializeComponent is still building the tree. Changing
        /// the count rebuilds the grid from the stored arrays, so colors picked earlier are kept.
        /// </summary>
        private void ColorCount_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ColorCountText != null) ColorCountText.Text = ((int)e.NewValue).ToString();
            if (MultiColorGrid == null) return;
            var mode = SelectedMode;
            if (mode == 7) BuildMultiColors(_rgb.RainColors, 5);
            else if (mode == 8) BuildMultiColors(_rgb.MatrixColors, 3);
            else if (mode == 9) BuildMultiColors(_rgb.StaticColors, 10);
        }

        /// <summary>
        /// Uses the raw SelectedMode to choose the array: 7 for rain, 8 for matrix, and anything
        /// else for static colors. The chosen color is written straight into that array slot on the
        /// view before Apply, and only the clicked button is repainted.
        /// </summary>
        private void MultiColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not int idx) return;
            var mode = SelectedMode;
            var cur = mode == 7 ? _rgb.RainColors[Math.Clamp(idx, 0, _rgb.RainColors.Length - 1)]
                    : mode == 8 ? _rgb.MatrixColors[Math.Clamp(idx, 0, _rgb.MatrixColors.Length - 1)]
                    : _rgb.StaticColors[Math.Clamp(idx, 0, _rgb.StaticColors.Length - 1)];
            var dlg = new ColorPickerWindow(cur) { Owner = this };
            // A cancelled dialog, or a confirmed one with no result, leaves both the array and the
            // button unchanged.
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
            var nc = dlg.Result.Value;
            if (mode == 7) _rgb.RainColors[Math.Clamp(idx, 0, _rgb.RainColors.Length - 1)] = nc;
            else if (mode == 8) _rgb.MatrixColors[Math.Clamp(idx, 0, _rgb.MatrixColors.Length - 1)] = nc;
            else _rgb.StaticColors[Math.Clamp(idx, 0, _rgb.StaticColors.Length - 1)] = nc;
            btn.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(nc.A, nc.R, nc.G, nc.B));
        }

        private void Extra1_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (Extra1Text != null) Extra1Text.Text = ((int)e.NewValue).ToString();
        }

        private void Extra2_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (Extra2Text != null) Extra2Text.Text = ((int)e.NewValue).ToString();
        }

        private void Extra3_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (Extra3Text != null) Extra3Text.Text = ((int)e.NewValue).ToString();
        }

        /// <summary>
        /// The button shows the color as #RRGGBB text drawn in that same color, using the
        /// foreground and not the background.
        /// </summary>
        private void UpdateColorButton()
        {
            ColorButton.Content = $"#{_color.R:X2}{_color.G:X2}{_color.B:X2}";
            ColorButton.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(_color.A, _color.R, _color.G, _color.B));
        }

        /// <summary>
        /// Only _color changes here. The view's per-mode color is updated later, when
        /// ApplyEffectParams runs.
        /// </summary>
        private void Color_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ColorPickerWindow(_color) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Result.HasValue)
            {
                _color = dlg.Result.Value;
                UpdateColorButton();
            }
        }

        private void Speed_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (SpeedText != null) SpeedText.Text = ((int)e.NewValue).ToString();
        }

        private void Angle_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (AngleText != null) AngleText.Text = ((int)e.NewValue) + "°";
        }

        /// <summary>
        /// The item's Tag decides, not its index. Any nonzero integer tag turns global input on and
        /// 0 turns it off. A missing or non-numeric tag leaves the setting as it was.
        /// </summary>
        private void InputSource_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (InputSourceCombo.SelectedItem is ComboBoxItem item && item.Tag as string is { } text &&
                int.TryParse(text, out int src))
            {
                _rgb.UseGlobalInput = src != 0;
            }
        }

        /// <summary>
        /// Picking a direction moves the angle slider to the item's tagged angle and saves that
        /// angle to the view at once, without waiting for Apply.
        /// </summary>
        private void Direction_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (DirectionCombo.SelectedItem is not ComboBoxItem item ||
                item.Tag as string is not { } text || !int.TryParse(text, out int angle))
                return;

            AngleSlider.Value = angle;
            _rgb.WaveAngle = angle;
        }

        /// <summary>
        /// The speed is rounded and clamped to the slider's current range, which RefreshParams set
        /// for this mode. A value of 7.6 on a 1 to 20 slider becomes 8.
        /// </summary>
        private void ApplyEffectParams(int mode)
        {
            int speed = Math.Clamp((int)Math.Round(SpeedSlider.Value), (int)SpeedSlider.Minimum, (int)SpeedSlider.Maximum);
            switch (mode)
            {
                case 0:
                    _rgb.BreathColor = _color;
                    _rgb.BreathSpeed = speed;
                    break;
                case 1:
                    _rgb.WaveAngle = Math.Clamp((int)Math.Round(AngleSlider.Value), 0, 360);
                    _rgb.WaveSpeed = speed;
                    break;
                case 2:
                    _rgb.SparkleSpeed = speed;
                    break;
                case 3:
                    _rgb.ReactiveColor = _color;
                    // Reactive duration is derived from speed here: speed 10 gives 40, clamped to
                    // 4..100. ApplyExtras runs afterwards and sets ReactiveDuration from Extra1,
                    // so that later value is the one the view keeps.
                    _rgb.ReactiveDuration = Math.Clamp(speed * 4, 4, 100);
                    break;
                case 4:
                    _rgb.WheelSpeed = speed;
                    break;
                case 5:
                    _rgb.LightningSpeed = speed;
                    break;
                case 6:
                    _rgb.FlameSpeed = speed;
                    break;
                case 7:
                    _rgb.RainSpeed = speed;
                    break;
                case 8:
                    _rgb.MatrixSpeed = speed;
                    break;
                case 9:
                    _rgb.StaticColor = _color;
                    break;
            }
            ApplyExtras(mode);
        }

        /// <summary>
        /// Extra sliders and the checkbox are read whatever their visibility, but only the fields
        /// of the given mode are written. Mode 1 writes nothing here.
        /// </summary>
        private void ApplyExtras(int mode)
        {
            int e1 = (int)Math.Round(Extra1Slider.Value);
            int e2 = (int)Math.Round(Extra2Slider.Value);
            bool e3 = ExtraCheck.IsChecked == true;
            switch (mode)
            {
                case 0:
                    _rgb.BreathSmooth = e1;
                    break;
                case 2:
                    _rgb.SparkleDensity = e1;
                    break;
                case 3:
                    _rgb.ReactiveDuration = Math.Clamp(e1, 4, 100);
                    _rgb.ReactiveRandom = e3;
                    break;
                case 4:
                    _rgb.WheelReverse = e3;
                    break;
                case 5:
                    _rgb.LightningWidth = Math.Clamp(e1, 1, 4);
                    _rgb.LightningConcurrent = Math.Clamp(e2, 1, 4);
                    _rgb.LightningSmooth = Math.Clamp((int)Math.Round(Extra3Slider.Value), 1, 40);
                    break;
                case 6:
                    _rgb.FlameSmooth = e1;
                    break;
                case 7:
                    _rgb.RainDensity = e1;
                    // The color count comes from the shared count slider and is clamped to the
                    // same limit BuildMultiColors used for this mode.
                    _rgb.RainColorCount = Math.Clamp((int)ColorCountSlider.Value, 1, 5);
                    break;
                case 8:
                    _rgb.MatrixDensity = e1;
                    _rgb.MatrixStyle = e2;
                    _rgb.MatrixColorCount = Math.Clamp((int)ColorCountSlider.Value, 1, 3);
                    break;
                case 9:
                    _rgb.StaticZones = Math.Clamp((int)ColorCountSlider.Value, 1, 10);
                    _rgb.StaticLayout = Math.Clamp(e1, 0, 1);
                    break;
            }
        }

        /// <summary>
        /// The mode is the Tag of the selected effect item, or the first effect's mode when nothing
        /// is selected or the Tag is not an int.
        /// </summary>
        private int SelectedMode =>
            EffectCombo.SelectedItem is ComboBoxItem item && item.Tag is int mode ? mode : _effects[0].Mode;

        /// <summary>
        /// async void event handler, so the outer catch is the only place exceptions from the
        /// awaited HID setup get reported. Both paths below connect the same way: skip if already
        /// connected, else try EnsureHidReadyAsync, and only if that fails try Connect.
        /// </summary>
        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _rgb.KbPowerOn = PowerCheck.IsChecked == true;
                // The power-off path stops the running effect and saves without applying any
                // effect settings.
                if (!_rgb.KbPowerOn)
                {
                    if (!_rgb.IsConnected && !await _rgb.EnsureHidReadyAsync() && !_rgb.Connect())
                    {
                        // Power is set back to on in the view when the device can't be reached, so
                        // a failed power-off is not saved or left as the stored state.
                        _rgb.KbPowerOn = true;
                        StatusText.Text = WpfStrings.HidKeyboardWindow_xaml_Text_7 + _rgb.LastError;
                        return;
                    }
                    _rgb.StopCurrentEffect();
                    _rgb.SaveConfig();
                    StatusText.Text = WpfStrings.HidKeyboardWindow_xaml_Text_8;
                    return;
                }

                // Brightness is stored in the view before the connection check, so it is set there
                // even if connecting then fails.
                var brightness = Math.Clamp((int)Math.Round(BrightnessSlider.Value), 0, 100);
                _rgb.Brightness = brightness;
                if (!_rgb.IsConnected && !await _rgb.EnsureHidReadyAsync() && !_rgb.Connect())
                {
                    StatusText.Text = WpfStrings.HidKeyboardWindow_xaml_Text_9 + _rgb.LastError;
                    return;
                }

                // The selection goes through the same local-mode mapping RefreshParams uses, so
                // the parameters written match the rows the user saw.
                var mode = HidStreamerEffects.ToLocalModeFromSelection(SelectedMode);
                ApplyEffectParams(mode);
                if (FpsCombo.SelectedItem is ComboBoxItem fpsItem && fpsItem.Tag as string is { } fpsText &&
                    int.TryParse(fpsText, out int fps))
                    _rgb.TargetFps = Math.Clamp(fps, 15, 60);

                // All parameters are written before StartMode, so the effect starts with the new
                // values. Brightness is then pushed to the device and everything is saved.
                _rgb.KbHidMode = mode;
                _rgb.StartMode(mode);
                _rgb.ApplyBrightnessToDevice();
                _rgb.SaveConfig();
                // 单键 RGB 也复用「光照」页的亮度滑块：这里同步落回通道存档，避免下次打开该页时被旧值覆盖
                try
                {
                    // The channel entry is keyed by the string "hid:" plus the mode, for example
                    // "hid:7". Brightness is stored both as the percentage and as the level
                    // MapPercentToLevel derives from it.
                    var ch = WpfBackend.LoadLightChannelSettings("Keyboard/Ctrl", "hid:" + mode);
                    ch.Effect = "hid:" + mode;
                    ch.BrightnessPct = brightness;
                    ch.Light = WpfBackend.MapPercentToLevel(brightness);
                    WpfBackend.SaveLightChannelSettings("Keyboard/Ctrl", ch);
                }
                catch (Exception exSave)
                {
                    // A failure here is only logged by exception type name and does not undo the
                    // applied effect. The success status is still shown.
                    Logger.WriteLine("[light-cfg] 单键 RGB 亮度存档失败：" + exSave.GetType().Name);
                }
                StatusText.Text = WpfStrings.HidKeyboardWindow_xaml_Text_10;
            }
            catch (Exception ex)
            {
                // Any other failure during apply shows the exception message in the status line,
                // and the window stays open.
                StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_6 + ex.Message;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
