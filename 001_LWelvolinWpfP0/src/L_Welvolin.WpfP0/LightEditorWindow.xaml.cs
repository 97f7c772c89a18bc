/*
 * Hosts an editor for one lighting channel. The topic string picks between the keyboard, the
 * lightbar and the logo channels, and together with WpfBackend hardware flags it decides which
 * rows, slider ranges and apply path are used. The constructor loads the stored
 * LightChannelSettings, reconciles them with live hardware readings, and fills the controls while
 * auto-apply is suppressed. Control handlers update the private fields, then restart a debounce
 * timer whose tick runs ApplyCoreAsync. ApplyCoreAsync saves the settings and then sends them
 * through one of several backends: an injected intent callback, the EC experiment keyboard, the
 * NUC single-zone keyboard, the NUC lightbar, or the generic service.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xaml;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.Contracts;
using CalleVel.Features;
using CalleVel.Gpu;
using CalleVel.Hardware;
using CalleVel.Installer;
using CalleVel.Services;
using CalleVel.Utilities;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
namespace L_Welvolin.WpfP0;

/// <summary>灯效编辑窗口。</summary>
public partial class LightEditorWindow : Window
{
	/// <summary>
	/// Channel key such as "Keyboard/Ctrl", "HidLightbar/Ctrl" or "HidLightbar_Logo/Ctrl". Every
	/// branch that depends on the device compares against it ordinally.
	/// </summary>
	private readonly string _topic;

	/// <summary>
	/// Effect options as (stored value, display label) pairs. When the array is empty, "Single" is
	/// used as the effect name.
	/// </summary>
	private readonly (string Value, string Label)[] _effects;

	private LightChannelSettings _settings;

	/// <summary>
	/// Current brightness in the units the apply path expects: a keyboard level up to _lightMax, a
	/// percent when _hidContinuousLight is set, or 0..4 for other channels.
	/// </summary>
	private int _light;

	private readonly bool _hidContinuousLight;

	/// <summary>
	/// Upper bound of the keyboard brightness slider: 2 for white-only or wujie white, a
	/// hardware-reported maximum on Obtaza, 100 for HID continuous light, otherwise 4.
	/// </summary>
	private int _lightMax = 4;

	private int _speed;

	private int _speedMax = 5;

	private int _colorArgb;

	private bool _usePresetColor;

	private int _monochromeIndex = 4;

	/// <summary>
	/// Per-key interval for the Manual effect, kept in the range 2..10 and shown as "n/10".
	/// </summary>
	private int _manualInterval = 5;

	private int _breathingIndex = 1;

	/// <summary>
	/// Seven ARGB colors for the mix row. They are always read from and written to the
	/// "ColorMarquee" settings of this topic, whatever effect is selected.
	/// </summary>
	private int[] _mixColors = (int[])LightChannelSettings.DefaultMixColors.Clone();

	/// <summary>
	/// Six 1-based indexes into LightChannelSettings.ManualPalette. They are clamped to 1..29
	/// wherever they are read.
	/// </summary>
	private int[] _manualIndexes = (int[])LightChannelSettings.DefaultManualIndexes.Clone();

	private readonly bool _gradeBrightness;

	private readonly bool _keyboard;

	private readonly bool _gradeColors;

	private readonly bool _wujieWhite;

	private readonly bool _logoGrade;

	private readonly bool _whiteBacklightOnly;

	private readonly bool _nucSingleZone;

	private readonly bool _ecExperimentKeyboard;

	/// <summary>
	/// Optional callback that receives topic, effect, light, speed, color and power, and reports
	/// whether the hardware accepted them. When it is set, it takes over the apply for non-keyboard
	/// channels and for ordinary keyboards.
	/// </summary>
	private readonly Func<string, string, int, int, int, bool, Task<bool>>? _applyIntent;

	private readonly bool _hideSpeedForNucLightbar;

	/// <summary>
	/// Debounce for most edits. Each ScheduleAutoApply restarts it, so a burst of changes produces
	/// one apply 450 ms after the last one.
	/// </summary>
	private readonly DispatcherTimer _applyTimer = new DispatcherTimer
	{
		Interval = TimeSpan.FromMilliseconds(450.0)
	};

	/// <summary>
	/// Separate, slightly longer debounce for the speed slider, so speed ticks do not reset the
	/// general timer.
	/// </summary>
	private readonly DispatcherTimer _speedApplyTimer = new DispatcherTimer
	{
		Interval = TimeSpan.FromMilliseconds(550.0)
	};

	/// <summary>
	/// Set while the speed thumb is dragged. Speed changes then update only the label, and the
	/// apply is scheduled on drag completion.
	/// </summary>
	private bool _speedDragging;

	/// <summary>
	/// True while the constructor fills the controls, so change handlers raised then do not
	/// schedule an apply.
	/// </summary>
	private bool _suppressAutoApply;

	/// <summary>
	/// Reentrancy guard for ApplyCoreAsync. _pendingAutoApply records an automatic apply that
	/// arrived while another was running.
	/// </summary>
	private bool _applying;

	private bool _inline;

	private bool _pendingAutoApply;

	public LightEditorWindow(string topic, string title, (string Value, string Label)[] effects, bool whiteBacklightOnly = false, Func<string, string, int, int, int, bool, Task<bool>>? applyIntent = null)
	{
		InitializeComponent();
		WelcomeAutoCheck.IsChecked = AppConfig.Is("welcome_auto");
		ManualResetButton.Content = WpfStrings.L("恢复默认六色", "Restore default six colors");
		_topic = topic;
		_effects = effects;
		_applyIntent = applyIntent;
		// The white-only mode is honoured only for the keyboard topic, even if a caller passes
		// true for another channel.
		_whiteBacklightOnly = whiteBacklightOnly && string.Equals(topic, "Keyboard/Ctrl", StringComparison.Ordinal);
		_keyboard = string.Equals(topic, "Keyboard/Ctrl", StringComparison.Ordinal);
		WelvolinHw hw = WpfBackend.Hw;
		_ecExperimentKeyboard = _keyboard && WpfBackend.EcKbdActive;
		if (_keyboard)
		{
			// Single-zone handling applies to a NUC-only machine whose RGB controller is not
			// connected and whose NUC keyboard reports a single zone, or to any keyboard the EC
			// reports as single-zone.
			_nucSingleZone = (hw?.IsNucOnly == true && WpfBackend.rgb?.IsConnected != true && WpfBackend.NucKbdIsSingleZone()) || WpfBackend.EcKbdIsSingleZone;
		}
		_hideSpeedForNucLightbar = string.Equals(topic, "HidLightbar/Ctrl", StringComparison.Ordinal) && WpfBackend.Hw?.IsNucUmiFamily == true;
		base.Title = title;
		TitleText.Text = title;
		// Graded (0..4) brightness and color modes are offered only on dGPU Gen3 hardware that is
		// not Obtaza.
		bool gradeCapable = hw != null && !WpfBackend.MachineIsObtaza && WpfBackend.DgpuGeneration == DgpuGenerationKind.Gen3;
		_logoGrade = gradeCapable && string.Equals(topic, "HidLightbar_Logo/Ctrl", StringComparison.Ordinal);
		bool lightbarGrade = gradeCapable && string.Equals(topic, "HidLightbar/Ctrl", StringComparison.Ordinal);
		_gradeColors = _logoGrade || lightbarGrade;
		_hidContinuousLight = _keyboard && WpfBackend.IsHidKeyboardNow();
		// The keyboard uses discrete levels unless it is a HID continuous-light keyboard. The logo
		// channel uses levels too. Other channels get a 0..100 slider that is mapped to 0..4.
		_gradeBrightness = (_keyboard && !_hidContinuousLight) || _logoGrade;
		LightSlider.Minimum = 0.0;
		LightSlider.Maximum = (double)((!_gradeBrightness) ? 100 : 4);
		SpeedSlider.Minimum = (double)(_keyboard ? 1 : 0);
		// The keyboard speed range starts at 1, with a maximum of 5 or the NUC level count for
		// single-zone keyboards. Other channels run from 0 to 4.
		_speedMax = (_keyboard ? (_nucSingleZone ? WpfBackend.NucKbdSpeedLevels : 5) : 4);
		SpeedSlider.Maximum = _speedMax;
		if (_keyboard)
		{
			bool isObtaza = WpfBackend.MachineIsObtaza;
			if (isObtaza)
			{
				try
				{
					// Calibration failures are ignored; the editor still opens with the configured
					// ranges.
					hw?.EnsureKeyboardLightingCalibration();
				}
				catch
				{
				}
			}
			_wujieWhite = WpfBackend.MachineIsWujieSmuApu && _keyboard;
			Logger.WriteLine($"[light-editor] wujieWhite={_wujieWhite} statusSeen={hw?.KeyboardStatusSeen ?? false} solution={hw?.KeyboardSolution} keyboard={_keyboard}");
			if (_whiteBacklightOnly)
			{
				_lightMax = 2;
				LightSlider.Minimum = 1.0;
				LightSlider.Maximum = 2.0;
			}
			else
			{
				// Example: on Obtaza with KeyboardBrightnessMax() returning 0, Math.Max raises the
				// maximum to 1. A wujie white keyboard gets 2, and other keyboards get 4 unless
				// HID continuous light overrides it to 100.
				_lightMax = ((!_wujieWhite) ? (isObtaza ? Math.Max(1, WpfBackend.KeyboardBrightnessMax()) : 4) : 2);
				if (_hidContinuousLight)
				{
					_lightMax = 100;
				}
				LightSlider.Minimum = 0.0;
				LightSlider.Maximum = _lightMax;
			}
		}
		// Tick snapping is used only for small level ranges, so a 0..100 percent slider moves
		// freely.
		bool isSnapToTickEnabled = LightSlider.Maximum <= 20.0;
		LightSlider.IsSnapToTickEnabled = isSnapToTickEnabled;
		LightSlider.TickFrequency = 1.0;
		LightSlider.SmallChange = 1.0;
		LightSlider.LargeChange = 1.0;
		SpeedSlider.IsSnapToTickEnabled = true;
		SpeedSlider.TickFrequency = 1.0;
		SpeedSlider.SmallChange = 1.0;
		SpeedSlider.LargeChange = 1.0;
		// Loads the stored settings for the first listed effect, or "Single" when the list is
		// empty.
		_settings = WpfBackend.LoadLightChannelSettings(topic, ((_effects.Length != 0) ? _effects[0].Value : "Single"));
		// HID continuous keyboards restore their brightness from the stored percent. Every other
		// channel clamps the stored level into the slider range just configured.
		_light = (_hidContinuousLight ? Math.Clamp(_settings.RestoreBrightnessPercent, 0, 100) : Math.Clamp(_settings.Light, (int)LightSlider.Minimum, (int)LightSlider.Maximum));
		// Brightness sources are applied in order and later ones win. The stored value comes
		// first, then a NUC readback, then the live hw.KeyboardBrightness (used only if it lies
		// within 0.._lightMax), then the wujie config and EC values.
		if (_nucSingleZone && WpfBackend.NucKbdTryReadBrightness(out int level))
		{
			_light = level;
		}
		if (_keyboard && !_hidContinuousLight && !_wujieWhite && !_whiteBacklightOnly && !_ecExperimentKeyboard && hw != null)
		{
			int keyboardBrightness = hw.KeyboardBrightness;
			if (keyboardBrightness >= 0 && keyboardBrightness <= _lightMax)
			{
				_light = keyboardBrightness;
			}
		}
		if (_keyboard && _wujieWhite)
		{
			// Wujie white keyboards read their level from config, default 2, clamped to 1..2. An
			// EC readback of a white keyboard at level 1 or 2 then overrides it.
			_light = Math.Clamp(AppConfig.Get("wujie_kbd_level", 2), 1, 2);
			if (WpfBackend.EcKeyboardTryGet(out var white1, out var level2) && white1 && level2 >= 1 && level2 <= 2)
			{
				_light = level2;
			}
		}
		// _manualInterval also derives from the stored Speed, clamped to 2..10. For a Manual
		// effect the stored Speed therefore holds the per-key interval rather than a speed level
		// (see ApplyCoreAsync).
		_speed = Math.Clamp(_settings.Speed, (_keyboard ? 1 : 0), (_keyboard ? 5 : 4));
		_monochromeIndex = Math.Clamp(_settings.MonochromeIndex, 1, 29);
		_usePresetColor = _settings.UsePresetColor;
		_colorArgb = _settings.EffectiveColorArgb();
		int[] manualIndexes = _settings.ManualIndexes;
		// Stored manual indexes are used only if at least six are present; otherwise the defaults
		// cloned at field initialisation remain.
		if (manualIndexes != null && manualIndexes.Length >= 6)
		{
			_manualIndexes = (int[])manualIndexes.Clone();
		}
		_manualInterval = Math.Clamp(_settings.Speed, 2, 10);
		_breathingIndex = Math.Clamp(_settings.BreathingIndex, 1, 4);
		int[] mixColors = WpfBackend.LoadLightChannelSettings(topic, "ColorMarquee").MixColors;
		// Mix colors must have exactly seven entries, matching the seven buttons built in
		// RefreshColorUi; anything else keeps the defaults.
		if (mixColors != null && mixColors.Length == 7)
		{
			_mixColors = (int[])mixColors.Clone();
		}
		PowerCheck.IsChecked = _settings.PowerOn;
		// On EC experiment keyboards, the live power state read from the EC replaces the stored
		// PowerOn. A white-only keyboard also takes its level from the EC.
		if (_ecExperimentKeyboard && WpfBackend.EcKbdTryReadPower(out var on))
		{
			PowerCheck.IsChecked = on;
			if (_whiteBacklightOnly && WpfBackend.EcKeyboardTryGet(out var white, out var lv) && white && lv >= 1 && lv <= 2)
			{
				_light = lv;
			}
		}
		if (_keyboard && _wujieWhite)
		{
			try
			{
				// A wujie white keyboard counts as powered if the EC reports white mode or any
				// level above 0. Read failures leave the checkbox as it was.
				if (WpfBackend.EcKeyboardTryGet(out var white2, out var level3) && (white2 || level3 > 0))
				{
					PowerCheck.IsChecked = true;
				}
			}
			catch
			{
			}
		}
		if (_keyboard && WpfBackend.EcKbdBrightnessHidden)
		{
			BrightnessRow.Visibility = Visibility.Collapsed;
		}
		if (_keyboard)
		{
			if (_whiteBacklightOnly)
			{
				HintText.Text = "键盘类型：白光";
				StatusText.Text = "";
			}
			else
			{
				HintText.Text = WpfStrings.LightEditorWindow_xaml_Text;
				StatusText.Text = WpfStrings.LightEditorWindow_xaml_Text_2;
			}
		}
		// Auto-apply stays suppressed from here until the power handlers are attached, so filling
		// sliders, the effect combo and palettes cannot trigger a hardware write.
		_suppressAutoApply = true;
		NetSliderValues();
		LoadEffects();
		RefreshColorUi();
		BuildKeyboardExtra();
		if (_whiteBacklightOnly)
		{
			HintText.Text = WpfStrings.LightWhiteKeyboardHint;
			EffectRow.Visibility = Visibility.Collapsed;
			ColorRow.Visibility = Visibility.Collapsed;
			MixRow.Visibility = Visibility.Collapsed;
			SpeedRow.Visibility = Visibility.Collapsed;
			KeyboardExtraRow.Visibility = Visibility.Collapsed;
		}
		if (_hideSpeedForNucLightbar)
		{
			SpeedRow.Visibility = Visibility.Collapsed;
		}
		_suppressAutoApply = false;
		// Checking power with brightness at 0 first raises it to a visible value: 25% on HID
		// continuous keyboards, level 1 otherwise. Without this, power on would be applied at zero
		// brightness.
		PowerCheck.Checked += delegate
		{
			if (_keyboard && _light <= 0 && LightSlider.Minimum <= 0.0)
			{
				_light = (_hidContinuousLight ? 25 : 1);
				LightSlider.Value = _light;
				LightText.Text = FormatLightText();
			}
			UpdateEditorPowerUi();
			ScheduleAutoApply();
		};
		PowerCheck.Unchecked += delegate
		{
			UpdateEditorPowerUi();
			ScheduleAutoApply();
		};
		UpdateEditorPowerUi();
		// The timers are stopped on close so that a pending debounce does not apply after the
		// window is gone.
		_applyTimer.Tick += async delegate
		{
			_applyTimer.Stop();
			await ApplyCoreAsync(fromAuto: true);
		};
		base.Closed += delegate
		{
			_applyTimer.Stop();
		};
		_speedApplyTimer.Tick += async delegate
		{
			_speedApplyTimer.Stop();
			await ApplyCoreAsync(fromAuto: true);
		};
		base.Closed += delegate
		{
			_speedApplyTimer.Stop();
		};
		// AddHandler catches the thumb drag events that bubble up from inside the slider template.
		// Starting a drag cancels any queued speed apply.
		SpeedSlider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(delegate
		{
			_speedDragging = true;
			_speedApplyTimer.Stop();
		}));
		SpeedSlider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(delegate
		{
			_speedDragging = false;
			ScheduleSpeedApply();
		}));
	}

	/// <summary>
	/// Switches to an embedded layout: title, hint and power row are hidden and the outer margin
	/// removed. _inline lets ScheduleAutoApply run even when IsLoaded is false.
	/// </summary>
	internal void PrepareWideInline()
	{
		_inline = true;
		TitleText.Visibility = Visibility.Collapsed;
		HintText.Visibility = Visibility.Collapsed;
		PowerRow.Visibility = Visibility.Collapsed;
		if (base.Content is FrameworkElement frameworkElement)
		{
			frameworkElement.Margin = new Thickness(0.0);
		}
	}

	internal bool PowerOn => PowerCheck.IsChecked == true;

	internal void SetPower(bool on)
	{
		PowerCheck.IsChecked = on;
	}

	private void ScheduleAutoApply()
	{
		// Restarting the timer (Stop then Start) is what provides the debounce. Edits before the
		// window is loaded, or during suppression, are dropped.
		if (!_suppressAutoApply && (base.IsLoaded || _inline))
		{
			_applyTimer.Stop();
			_applyTimer.Start();
		}
	}

	private void ScheduleSpeedApply()
	{
		if (!_suppressAutoApply && (base.IsLoaded || _inline))
		{
			_speedApplyTimer.Stop();
			_speedApplyTimer.Start();
		}
	}

	/// <summary>
	/// Power off greys out and disables every row except brightness on white keyboards. On those,
	/// moving the brightness slider turns power back on (see Light_Changed).
	/// </summary>
	private void UpdateEditorPowerUi()
	{
		bool powerOn = PowerCheck.IsChecked == true;
		bool lightEnabled = powerOn || (_keyboard && (_wujieWhite || _whiteBacklightOnly));
		LightSlider.IsEnabled = lightEnabled;
		SpeedSlider.IsEnabled = powerOn;
		EffectRow.IsEnabled = powerOn;
		ColorRow.IsEnabled = powerOn;
		MixRow.IsEnabled = powerOn;
		KeyboardExtraRow.IsEnabled = powerOn;
		double opacity = (powerOn ? 1.0 : 0.45);
		EffectRow.Opacity = opacity;
		BrightnessRow.Opacity = (lightEnabled ? 1.0 : 0.45);
		SpeedRow.Opacity = opacity;
		ColorRow.Opacity = opacity;
		MixRow.Opacity = opacity;
		KeyboardExtraRow.Opacity = opacity;
	}

	/// <summary>
	/// Restores the six default manual indexes and writes them into the settings of the currently
	/// selected effect. A failure to persist is ignored, and the in-memory reset is still shown and
	/// applied.
	/// </summary>
	private void ManualReset_Click(object sender, RoutedEventArgs e)
	{
		_manualIndexes = (int[])LightChannelSettings.DefaultManualIndexes.Clone();
		try
		{
			LightChannelSettings lightChannelSettings = WpfBackend.LoadLightChannelSettings(_topic, SelectedEffect);
			lightChannelSettings.ManualIndexes = (int[])_manualIndexes.Clone();
			WpfBackend.SaveLightChannelSettings(_topic, lightChannelSettings);
		}
		catch
		{
		}
		RefreshKeyboardUi();
		ScheduleAutoApply();
	}

	/// <summary>
	/// Resets the seven mix colors and saves them under "ColorMarquee", the same key the
	/// constructor and Mix_Click use.
	/// </summary>
	private void ResetMix_Click(object sender, RoutedEventArgs e)
	{
		_mixColors = (int[])LightChannelSettings.DefaultMixColors.Clone();
		try
		{
			LightChannelSettings mix = WpfBackend.LoadLightChannelSettings(_topic, "ColorMarquee");
			string topic = _topic;
			LightChannelSettings lightChannelSettings = mix;
			lightChannelSettings.MixColors = (int[])_mixColors.Clone();
			WpfBackend.SaveLightChannelSettings(topic, lightChannelSettings);
		}
		catch
		{
		}
		RefreshColorUi();
		ScheduleAutoApply();
	}

	/// <summary>
	/// White keyboards show a dim or bright label for levels 1 and 2, level keyboards show "n/max",
	/// and HID continuous keyboards show a percent.
	/// </summary>
	private string FormatLightText()
	{
		if (_wujieWhite || _whiteBacklightOnly)
		{
			if (_light < 2)
			{
				return WpfStrings.LightLevelDim;
			}
			return WpfStrings.LightLevelBright;
		}
		if (!_hidContinuousLight)
		{
			return $"{_light}/{_lightMax}";
		}
		return $"{_light}%";
	}

	/// <summary>
	/// Non-keyboard sliders in the 0..100 mode display _light multiplied by 25. For example, level
	/// 3 puts the slider at 75. Light_Changed maps it back with 75 × 4 / 100 = 3.
	/// </summary>
	private void NetSliderValues()
	{
		if (_keyboard)
		{
			LightSlider.Value = _light;
			LightText.Text = FormatLightText();
			SpeedSlider.Value = _speed;
			SpeedText.Text = $"{_speed}/{_speedMax}";
		}
		else
		{
			LightSlider.Value = (_gradeBrightness ? _light : (_light * 25));
			LightText.Text = $"{(int)LightSlider.Value}";
			SpeedSlider.Value = _speed;
			SpeedText.Text = $"{_speed}";
		}
	}

	/// <summary>
	/// Selects the combo item whose value matches the stored effect ordinally; with no match the
	/// first item stays selected.
	/// </summary>
	private void LoadEffects()
	{
		EffectCombo.Items.Clear();
		string effect = _settings.Effect;
		int selectedIndex = 0;
		for (int i = 0; i < _effects.Length; i++)
		{
			EffectCombo.Items.Add(new ComboBoxItem
			{
				Content = _effects[i].Label,
				Tag = _effects[i].Value
			});
			if (string.Equals(_effects[i].Value, effect, StringComparison.Ordinal))
			{
				selectedIndex = i;
			}
		}
		EffectCombo.SelectedIndex = selectedIndex;
	}

	/// <summary>
	/// Reads the effect value from the selected item's Tag. Without a selection it falls back to
	/// the first effect value or "Single", the same default the constructor uses.
	/// </summary>
	private string SelectedEffect
	{
		get
		{
			if (EffectCombo.SelectedItem is ComboBoxItem { Tag: string tag })
			{
				return tag;
			}
			if (_effects.Length != 0)
			{
				return _effects[0].Value;
			}
			return "Single";
		}
	}

	/// <summary>
	/// Decides which color controls the selected effect needs, then refreshes the color button and
	/// the keyboard extras. White-only keyboards hide every color row and return early.
	/// </summary>
	private void RefreshColorUi()
	{
		if (_whiteBacklightOnly)
		{
			ColorRow.Visibility = Visibility.Collapsed;
			MixRow.Visibility = Visibility.Collapsed;
			SpeedRow.Visibility = Visibility.Collapsed;
			KeyboardExtraRow.Visibility = Visibility.Collapsed;
			return;
		}
		string selectedEffect = SelectedEffect;
		if (_keyboard)
		{
			MixRow.Visibility = Visibility.Collapsed;
			bool isWujie = WpfBackend.MachineIsWujieSmuApu;
			bool isManual = string.Equals(selectedEffect, "Manual", StringComparison.Ordinal);
			bool isBreathing = string.Equals(selectedEffect, "Breathing", StringComparison.Ordinal);
			bool isRainbow = string.Equals(selectedEffect, "Rainbow", StringComparison.Ordinal);
			bool singleZoneRgb = WpfBackend.Hw != null && KeyboardFirmwareEffects.IsSingleZoneRgb(WpfBackend.Hw.Capabilities.KeyboardType);
			// On NUC single-zone keyboards, only "Single" shows a color. Elsewhere the color row
			// is hidden on wujie machines and for Manual and Rainbow, and hidden for Breathing on
			// single-zone RGB keyboards. Otherwise it is shown when the firmware treats the effect
			// as single-color.
			ColorRow.Visibility = ((_nucSingleZone ? string.Equals(selectedEffect, "Single", StringComparison.Ordinal) : (!isWujie && !isManual && !isRainbow && (!isBreathing || !singleZoneRgb) && KeyboardFirmwareEffects.IsSingleColorEffect(selectedEffect))) ? Visibility.Visible : Visibility.Collapsed);
			UpdateColorButton();
			RefreshKeyboardUi();
			return;
		}
		if (_gradeColors)
		{
			// Graded channels ask the catalog for a color mode: mode 1 shows the single color
			// button, and mode 7 rebuilds one button per mix color.
			int colorMode = LightingCatalog.LightEffectColorMode(selectedEffect);
			ColorRow.Visibility = ((colorMode == 1) ? Visibility.Visible : Visibility.Collapsed);
			MixRow.Visibility = ((colorMode == 7) ? Visibility.Visible : Visibility.Collapsed);
			if (colorMode == 7)
			{
				MixGrid.Children.Clear();
				for (int i = 0; i < 7; i++)
				{
					System.Drawing.Color color = System.Drawing.Color.FromArgb(_mixColors[i]);
					// Each button's Tag holds its index into _mixColors, which Mix_Click reads
					// back.
					Button button = new Button
					{
						Height = 26.0,
						Margin = new Thickness(2.0),
						Padding = new Thickness(0.0),
						Tag = i,
						Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B)),
						ToolTip = $"#{color.R:X2}{color.G:X2}{color.B:X2}"
					};
					button.Click += Mix_Click;
					MixGrid.Children.Add(button);
				}
			}
		}
		else
		{
			ColorRow.Visibility = (KeyboardFirmwareEffects.IsSingleColorEffect(selectedEffect) ? Visibility.Visible : Visibility.Collapsed);
			MixRow.Visibility = Visibility.Collapsed;
		}
		UpdateColorButton();
		RefreshKeyboardUi();
	}

	/// <summary>
	/// Builds the keyboard-only palettes once. There are six manual color buttons tagged 0..5 and
	/// four breathing buttons tagged 1..4, matching the 1-based _breathingIndex.
	/// </summary>
	private void BuildKeyboardExtra()
	{
		if (!string.Equals(_topic, "Keyboard/Ctrl", StringComparison.Ordinal))
		{
			return;
		}
		ManualPaletteGrid.Children.Clear();
		for (int i = 0; i < 6; i++)
		{
			int index = i;
			// The stored index is 1-based, so 1 selects ManualPalette[0]. Clamping to 1..29 keeps
			// it inside the palette.
			System.Drawing.Color paletteColor = System.Drawing.Color.FromArgb(LightChannelSettings.ManualPalette[Math.Clamp(_manualIndexes[i], 1, 29) - 1]);
			Button button = new Button
			{
				Height = 26.0,
				Margin = new Thickness(2.0),
				Padding = new Thickness(0.0),
				Tag = index,
				Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(paletteColor.A, paletteColor.R, paletteColor.G, paletteColor.B)),
				ToolTip = $"#{paletteColor.R:X2}{paletteColor.G:X2}{paletteColor.B:X2}"
			};
			button.Click += ManualColor_Click;
			ManualPaletteGrid.Children.Add(button);
		}
		BreathGrid.Children.Clear();
		for (int j = 0; j < 4; j++)
		{
			int index = j;
			System.Drawing.Color paletteColor2 = System.Drawing.Color.FromArgb(LightChannelSettings.BreathingPalette[j]);
			Button button2 = new Button
			{
				Height = 26.0,
				Margin = new Thickness(2.0),
				Padding = new Thickness(0.0),
				Tag = index + 1,
				Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(paletteColor2.A, paletteColor2.R, paletteColor2.G, paletteColor2.B)),
				ToolTip = WpfStrings.LightEditorWindow_xaml_ToolTip + (index + 1)
			};
			button2.Click += BreathColor_Click;
			BreathGrid.Children.Add(button2);
		}
	}

	private void RefreshKeyboardUi()
	{
		// Guards calls made before the named row exists.
		if (KeyboardExtraRow == null)
		{
			return;
		}
		bool isKeyboard = string.Equals(_topic, "Keyboard/Ctrl", StringComparison.Ordinal);
		KeyboardExtraRow.Visibility = (isKeyboard ? Visibility.Visible : Visibility.Collapsed);
		if (!isKeyboard)
		{
			return;
		}
		string value = SelectedEffect;
		bool isManual = string.Equals(value, "Manual", StringComparison.Ordinal);
		// The breathing palette appears only for Breathing on single-zone keyboards, NUC or
		// single-zone RGB.
		bool showBreath = string.Equals(value, "Breathing", StringComparison.Ordinal) && (_nucSingleZone || WpfBackend.IsSingleZoneRgbKeyboard());
		// On keyboards the speed row is shown only for Manual on NUC single-zone keyboards, and
		// hidden otherwise.
		SpeedRow.Visibility = ((_nucSingleZone && isManual) ? Visibility.Visible : Visibility.Collapsed);
		PerKeyPanel.Visibility = (isManual && !_nucSingleZone) ? Visibility.Visible : Visibility.Collapsed;
		ManualPalettePanel.Visibility = (isManual ? Visibility.Visible : Visibility.Collapsed);
		BreathPanel.Visibility = (showBreath ? Visibility.Visible : Visibility.Collapsed);
		// The value is written only when it differs, so PerKey_Changed is not raised for an
		// unchanged value.
		if (isManual && PerKeySlider.Value != (double)_manualInterval)
		{
			PerKeySlider.Value = _manualInterval;
		}
		PerKeyText.Text = $"{_manualInterval}/10";
		for (int i = 0; i < ManualPaletteGrid.Children.Count; i++)
		{
			if (ManualPaletteGrid.Children[i] is Button button)
			{
				System.Drawing.Color color = System.Drawing.Color.FromArgb(LightChannelSettings.ManualPalette[Math.Clamp(_manualIndexes[i], 1, 29) - 1]);
				button.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
				button.ToolTip = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
			}
		}
		// A 2-pixel border marks the selected breathing color, whose Tag minus one equals its
		// child position.
		for (int j = 0; j < BreathGrid.Children.Count; j++)
		{
			if (BreathGrid.Children[j] is Button button2)
			{
				button2.BorderThickness = new Thickness((j + 1 == _breathingIndex) ? 2 : 0);
			}
		}
	}

	private void PerKey_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
	{
		// Rounds the slider to an integer and keeps it in 2..10 regardless of the slider's own
		// range.
		_manualInterval = Math.Clamp((int)Math.Round(e.NewValue), 2, 10);
		if (PerKeyText != null)
		{
			PerKeyText.Text = $"{_manualInterval}/10";
		}
		ScheduleAutoApply();
	}

	private void BreathColor_Click(object sender, RoutedEventArgs e)
	{
		if (sender is Button { Tag: int value })
		{
			_breathingIndex = Math.Clamp(value, 1, 4);
			RefreshKeyboardUi();
			ScheduleAutoApply();
		}
	}

	/// <summary>
	/// The picker is owned by this window when it is visible. Otherwise it is owned by the first
	/// other visible application window (as happens in inline use), and it has no owner when none
	/// is found.
	/// </summary>
	private ColorPickerWindow CreateColorPicker(System.Drawing.Color initial)
	{
		ColorPickerWindow colorPickerWindow = new ColorPickerWindow(initial);
		Window window = null;
		if (base.IsVisible)
		{
			window = this;
		}
		else if (Application.Current != null)
		{
			foreach (Window window2 in Application.Current.Windows)
			{
				if (window2 != this && window2.IsVisible)
				{
					window = window2;
					break;
				}
			}
		}
		if (window != null)
		{
			colorPickerWindow.Owner = window;
		}
		return colorPickerWindow;
	}

	private void ManualColor_Click(object sender, RoutedEventArgs e)
	{
		if (!(sender is Button { Tag: int value }))
		{
			return;
		}
		// The picker starts from the palette color currently assigned to this button.
		System.Drawing.Color initial = System.Drawing.Color.FromArgb(LightChannelSettings.ManualPalette[Math.Clamp(_manualIndexes[value], 1, 29) - 1]);
		ColorPickerWindow colorPickerWindow = CreateColorPicker(initial);
		if (colorPickerWindow.ShowDialog() == true && colorPickerWindow.Result.HasValue)
		{
			System.Drawing.Color picked = colorPickerWindow.Result.Value;
			// The keyboard accepts only palette entries, so the chosen color is replaced by its
			// closest palette index.
			_manualIndexes[value] = NearestPaletteIndex(picked);
			RefreshKeyboardUi();
			ScheduleAutoApply();
		}
	}

	/// <summary>
	/// Returns the 1-based palette index with the smallest squared RGB distance, ignoring alpha.
	/// Because the comparison is strict, a tie keeps the earlier entry. An exact palette match has
	/// distance 0 and is chosen at once.
	/// </summary>
	private static int NearestPaletteIndex(System.Drawing.Color color)
	{
		int result = 1;
		int best = int.MaxValue;
		for (int i = 0; i < LightChannelSettings.ManualPalette.Length; i++)
		{
			System.Drawing.Color candidate = System.Drawing.Color.FromArgb(LightChannelSettings.ManualPalette[i]);
			int distance = (candidate.R - color.R) * (candidate.R - color.R) + (candidate.G - color.G) * (candidate.G - color.G) + (candidate.B - color.B) * (candidate.B - color.B);
			if (distance < best)
			{
				best = distance;
				result = i + 1;
			}
		}
		return result;
	}

	private void UpdateColorButton()
	{
		// The button shows the hex code and draws its text in the color itself.
		System.Drawing.Color color = System.Drawing.Color.FromArgb(_colorArgb);
		ColorButton.Content = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
		ColorButton.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
	}

	private void Effect_Changed(object sender, SelectionChangedEventArgs e)
	{
		// On EC experiment NUC single-zone keyboards, choosing any effect other than "Off" or
		// "None" ticks power on. The Checked handler then schedules its own apply.
		bool forcePower = _ecExperimentKeyboard && _nucSingleZone;
		if (forcePower)
		{
			string effect = SelectedEffect;
			forcePower = effect != "Off" && effect != "None";
		}
		if (forcePower && PowerCheck.IsChecked != true)
		{
			PowerCheck.IsChecked = true;
		}
		RefreshColorUi();
		ScheduleAutoApply();
	}

	private void Light_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
	{
		Logger.WriteErrorIfChanged("light-slider-" + (int)Math.Round(e.NewValue), $"[light-editor] 亮度滑块={(int)Math.Round(e.NewValue)} · 白光={_whiteBacklightOnly} · EC实验={_ecExperimentKeyboard} · 键盘={_keyboard} · 电源勾选={PowerCheck?.IsChecked == true} · 已加载={base.IsLoaded}");
		if (_keyboard)
		{
			// The upper clamp uses _lightMax and the lower one the slider minimum. That minimum is
			// 1 for white-only keyboards, so they cannot reach 0.
			_light = Math.Clamp((int)Math.Round(e.NewValue), (int)LightSlider.Minimum, _lightMax);
			if ((_wujieWhite || _whiteBacklightOnly) && PowerCheck.IsChecked != true)
			{
				PowerCheck.IsChecked = true;
			}
			if (LightText != null)
			{
				LightText.Text = FormatLightText();
			}
			ScheduleAutoApply();
		}
		else
		{
			// In the 0..100 mode the percent is scaled to 0..4 and rounded. For example, 60 × 4 /
			// 100 = 2.4 gives 2, while the label still shows 60.
			_light = (_gradeBrightness ? Math.Clamp((int)Math.Round(e.NewValue), 0, 4) : Math.Clamp((int)Math.Round(e.NewValue * 4.0 / 100.0), 0, 4));
			if (LightText != null)
			{
				LightText.Text = $"{(int)e.NewValue}";
			}
			ScheduleAutoApply();
		}
	}

	private void Speed_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
	{
		if (_keyboard)
		{
			// Keyboard speed is clamped to 1.._speedMax, and other channels to 0..4. The apply is
			// deferred while the thumb is dragged.
			_speed = Math.Clamp((int)Math.Round(e.NewValue), 1, _speedMax);
			if (SpeedText != null)
			{
				SpeedText.Text = $"{_speed}/{_speedMax}";
			}
			if (!_speedDragging)
			{
				ScheduleSpeedApply();
			}
		}
		else
		{
			_speed = Math.Clamp((int)Math.Round(e.NewValue), 0, 4);
			if (SpeedText != null)
			{
				SpeedText.Text = $"{_speed}";
			}
			if (!_speedDragging)
			{
				ScheduleSpeedApply();
			}
		}
	}

	private void Mix_Click(object sender, RoutedEventArgs e)
	{
		// Ignores clicks whose Tag is not a valid index into _mixColors.
		if (!(sender is Button { Tag: var tag } button) || !(tag is int index) || index < 0 || index >= _mixColors.Length)
		{
			return;
		}
		ColorPickerWindow colorPickerWindow = CreateColorPicker(System.Drawing.Color.FromArgb(_mixColors[index]));
		if (!(colorPickerWindow.ShowDialog() == true) || !colorPickerWindow.Result.HasValue)
		{
			return;
		}
		System.Drawing.Color value = colorPickerWindow.Result.Value;
		// The new color is stored, the button repainted and the full array saved under
		// "ColorMarquee" before the debounced apply. A save failure is ignored.
		_mixColors[index] = value.ToArgb();
		button.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(value.A, value.R, value.G, value.B));
		button.ToolTip = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
		try
		{
			LightChannelSettings lightChannelSettings = WpfBackend.LoadLightChannelSettings(_topic, "ColorMarquee");
			string topic = _topic;
			LightChannelSettings lightChannelSettings2 = lightChannelSettings;
			lightChannelSettings2.MixColors = (int[])_mixColors.Clone();
			WpfBackend.SaveLightChannelSettings(topic, lightChannelSettings2);
		}
		catch
		{
		}
		ScheduleAutoApply();
	}

	private void WelcomeAuto_Changed(object sender, RoutedEventArgs e)
	{
		AppConfig.Set("welcome_auto", (WelcomeAutoCheck.IsChecked == true) ? 1 : 0);
		AppConfig.Flush();
	}

	/// <summary>
	/// Delegates to the owning main window when there is one; otherwise it asks the backend, whose
	/// boolean result selects the status message.
	/// </summary>
	private async void Welcome_Click(object sender, RoutedEventArgs e)
	{
		if (base.Owner is OriginalStyleWindow o)
		{
			await o.TriggerWelcomeEffectAsync("迷你窗");
			StatusText.Text = "迎宾灯效已触发";
		}
		else if (await WpfBackend.TriggerWelcomeAsync("迷你窗"))
		{
			StatusText.Text = "迎宾灯效已触发";
		}
		else
		{
			StatusText.Text = "迎宾灯效仅支持 GCU 键盘";
		}
	}

	private void Color_Click(object sender, RoutedEventArgs e)
	{
		ColorPickerWindow colorPickerWindow = CreateColorPicker(System.Drawing.Color.FromArgb(_colorArgb));
		if (colorPickerWindow.ShowDialog() == true && colorPickerWindow.Result.HasValue)
		{
			System.Drawing.Color value = colorPickerWindow.Result.Value;
			_colorArgb = value.ToArgb();
			// A preset pick records its index for MonochromeIndex. A custom color clears the
			// preset flag and sets the index to 0.
			_usePresetColor = colorPickerWindow.PresetIndex.HasValue;
			_monochromeIndex = colorPickerWindow.PresetIndex.GetValueOrDefault();
			UpdateColorButton();
			ScheduleAutoApply();
		}
	}

	private async void Apply_Click(object sender, RoutedEventArgs e)
	{
		// A manual apply cancels the pending debounce so the same changes are not sent twice.
		_applyTimer.Stop();
		await ApplyCoreAsync();
	}

	private async Task<bool> ApplyCoreAsync(bool fromAuto = false)
	{
		// A second call while one is running is not queued unless it is automatic. Automatic calls
		// set a flag that restarts the debounce in the finally block, and a manual click at that
		// moment returns false silently.
		if (_applying)
		{
			if (fromAuto)
			{
				_pendingAutoApply = true;
			}
			return false;
		}
		_applying = true;
		try
		{
			if (_keyboard)
			{
				OriginalStyleWindow.SuppressKeyboardBrightnessOsd(3000);
			}
			// Yielding lets the dispatcher handle pending UI work before the save and device calls
			// start.
			await Task.Yield();
			string effect = SelectedEffect;
			bool powerOn = PowerCheck.IsChecked == true;
			// The previous power state is captured before the settings are assigned. It decides
			// whether the power-on settle delays below are needed.
			bool wasPowerOn = _settings.PowerOn;
			bool isManual = string.Equals(_topic, "Keyboard/Ctrl", StringComparison.Ordinal) && string.Equals(effect, "Manual", StringComparison.Ordinal);
			// Keyboards send the manual interval for Manual and 0 otherwise; other channels send
			// their speed level.
			int speedFor = (_keyboard ? (isManual ? _manualInterval : 0) : _speed);
			LightChannelSettings lightChannelSettings = _settings;
			lightChannelSettings.Effect = effect;
			// White keyboards store level 2 as 4 and level 1 as 2, and HID continuous keyboards
			// store the level mapped from the percent.
			lightChannelSettings.Light = ((_wujieWhite || _whiteBacklightOnly) ? ((_light >= 2) ? 4 : 2) : (_hidContinuousLight ? WpfBackend.MapPercentToLevel(_light) : _light));
			lightChannelSettings.BrightnessPct = (_hidContinuousLight ? _light : _settings.BrightnessPct);
			// The stored Speed is the NUC speed level, the manual interval for Manual, the
			// unchanged stored speed for other keyboard effects, or _speed for other channels.
			lightChannelSettings.Speed = (_nucSingleZone ? Math.Clamp(_speed, 1, _speedMax) : (isManual ? _manualInterval : (_keyboard ? _settings.Speed : _speed)));
			lightChannelSettings.ColorArgb = _colorArgb;
			lightChannelSettings.UsePresetColor = _usePresetColor;
			lightChannelSettings.MonochromeIndex = _monochromeIndex;
			// The arrays are cloned so that later palette edits do not alter the stored settings
			// object.
			lightChannelSettings.MixColors = (int[])_mixColors.Clone();
			lightChannelSettings.ManualIndexes = (int[])_manualIndexes.Clone();
			lightChannelSettings.BreathingIndex = _breathingIndex;
			lightChannelSettings.PowerOn = powerOn;
			LightChannelSettings settings = lightChannelSettings;
			bool powerChanged = _settings.PowerOn != powerOn;
			// Settings are saved before any device call. A failed or skipped apply still leaves
			// the edited values stored.
			WpfBackend.SaveLightChannelSettings(_topic, settings);
			if (powerChanged)
			{
				WpfBackend.SaveLightChannelPower(_topic, powerOn, "用户编辑灯光电源");
			}
			_settings = settings;
			bool ok = true;
			if (!_keyboard && _applyIntent != null)
			{
				bool applied = await _applyIntent(_topic, effect, _light, speedFor, _colorArgb, powerOn);
				// Automatic applies update the status line only on failure; manual applies always
				// report.
				if (!fromAuto || !applied)
				{
					StatusText.Text = (applied ? WpfStrings.LightSavedApplied : WpfStrings.LightSavedUnconfirmed);
				}
				return applied;
			}
			// Without a service, only the EC experiment keyboard can continue.
			if (WpfBackend.Service == null && !_ecExperimentKeyboard)
			{
				if (!fromAuto)
				{
					StatusText.Text = WpfStrings.LightEditorWindow_xaml_Text_3;
				}
				return false;
			}
			if (string.Equals(_topic, "Keyboard/Ctrl", StringComparison.Ordinal))
			{
				if (_ecExperimentKeyboard && WpfBackend.EcKbdIsWhite)
				{
					// EC white keyboards take only power and a level of 1 or 2.
					return WpfBackend.EcKbdApplyWhite(powerOn, (_light >= 2) ? 2 : 1);
				}
				if (_ecExperimentKeyboard && (WpfBackend.EcKbdIsHid || !WpfBackend.EcKbdControllable))
				{
					return false;
				}
				if (_nucSingleZone)
				{
					// The NUC call receives actual ARGB colors, so each 1-based palette index is
					// resolved here.
					int[] manualColors = new int[_manualIndexes.Length];
					for (int i = 0; i < _manualIndexes.Length; i++)
					{
						int paletteIndex = Math.Clamp(_manualIndexes[i], 1, LightChannelSettings.ManualPalette.Length);
						manualColors[i] = LightChannelSettings.ManualPalette[paletteIndex - 1];
					}
					int speedLevel = (_nucSingleZone ? Math.Clamp(_speed, 1, _speedMax) : (isManual ? Math.Clamp((_manualInterval - 2) / 2, 1, 5) : Math.Clamp(_speed, 1, 5)));
					int color;
					if (string.Equals(effect, "Breathing", StringComparison.Ordinal))
					{
						// For Breathing, each of the four breathing slots maps to a fixed ARGB
						// value, and any other index falls back to the chosen color.
						switch (_breathingIndex)
						{
						case 1:
							color = -1;
							break;
						case 2:
							color = -65536;
							break;
						case 3:
							color = -16711936;
							break;
						case 4:
							color = -16776961;
							break;
						default:
							color = _colorArgb;
							break;
						}
					}
					else
					{
						color = _colorArgb;
					}
					WpfBackend.NucKbdApply(effect, powerOn, _light, speedLevel, color, manualColors);
					return true;
				}
				// Ordinary keyboards go through the injected callback when it exists. White
				// keyboards never do and use the service path below.
				if (_applyIntent != null && !_wujieWhite && !_whiteBacklightOnly)
				{
					bool applied = await _applyIntent("Keyboard/Ctrl", effect, _light, speedFor, _colorArgb, powerOn);
					if (!fromAuto || !applied)
					{
						StatusText.Text = (applied ? WpfStrings.LightSavedApplied : WpfStrings.LightSavedUnconfirmed);
					}
					return applied;
				}
				if (powerOn)
				{
					await WpfBackend.Service.SetKeyboardPower(on: true);
					// The short wait happens only on a transition from off to on, giving the
					// keyboard time after power-up before the effect is sent.
					if (!wasPowerOn)
					{
						await Task.Delay(300);
					}
					if (_wujieWhite || _whiteBacklightOnly)
					{
						return await WpfBackend.Service.SetKeyboardBrightnessPreservingEffect((_light >= 2) ? 4 : 2);
					}
					// On Obtaza a color is always sent: the saved effective color when hardware is
					// present, or the raw choice when it is not. Elsewhere a color is sent only
					// for "Single".
					System.Drawing.Color? keyboardColor = (WpfBackend.MachineIsObtaza ? new System.Drawing.Color?(System.Drawing.Color.FromArgb((WpfBackend.Hw != null) ? _settings.EffectiveColorArgb() : _colorArgb)) : (string.Equals(effect, "Single", StringComparison.Ordinal) ? new System.Drawing.Color?(System.Drawing.Color.FromArgb(_colorArgb)) : null));
					// Brightness is set again after the effect, and only if the effect call
					// succeeded.
					ok = await WpfBackend.Service.SetKeyboardEffect(effect, _light, speedFor, "None", keyboardColor, true);
					if (ok)
					{
						ok = await WpfBackend.Service.SetKeyboardBrightnessPreservingEffect(_light);
					}
				}
				else
				{
					ok = await WpfBackend.Service.SetKeyboardPower(on: false);
				}
			}
			else
			{
				if (powerOn)
				{
					// NUC UMI lightbars use their own direct calls rather than the service. As
					// with the keyboard, the 600 ms wait follows only an off-to-on change.
					if (string.Equals(_topic, "HidLightbar/Ctrl", StringComparison.Ordinal) && WpfBackend.Hw?.IsNucUmiFamily == true)
					{
						WpfBackend.NucLightbarSetPower(on: true);
						if (!wasPowerOn)
						{
							await Task.Delay(600);
						}
						System.Drawing.Color lightbarColor = System.Drawing.Color.FromArgb(_colorArgb);
						ok = WpfBackend.NucLightbarSetEffect(effect, lightbarColor, _light);
					}
					else
					{
						await WpfBackend.Service.SetLightPower(_topic, on: true);
						if (!wasPowerOn)
						{
							await Task.Delay(600);
						}
						// The generic channel gets a color only for effects the firmware treats as
						// single-color.
						System.Drawing.Color? effectColor = (CalleVel.Contracts.KeyboardFirmwareEffects.IsSingleColorEffect(effect) ? new System.Drawing.Color?(System.Drawing.Color.FromArgb(_colorArgb)) : null);
						ok = await WpfBackend.Service.SetLightEffect(_topic, effect, _light, _speed, "None", effectColor, true);
					}
				}
				else if (string.Equals(_topic, "HidLightbar/Ctrl", StringComparison.Ordinal) && WpfBackend.Hw?.IsNucUmiFamily == true)
				{
					ok = WpfBackend.NucLightbarSetPower(on: false);
				}
				else
				{
					ok = await WpfBackend.Service.SetLightPower(_topic, on: false);
				}
			}
			// The on-screen indicator appears only when the power state actually changed and the
			// apply succeeded.
			if (ok && powerChanged)
			{
				OsdService.Show(OriginalStyleWindow.LightChannelGlyph(_topic), OriginalStyleWindow.LightChannelTitle(_topic), powerOn ? WpfStrings.StateOn : WpfStrings.StateOff);
			}
			if (!fromAuto || !ok)
			{
				StatusText.Text = (ok ? WpfStrings.LightSavedApplied : WpfStrings.LightSavedUnconfirmed);
			}
			return ok;
		}
		catch (Exception ex)
		{
			if (!fromAuto)
			{
				// Exceptions become a status message for manual applies; automatic applies fail
				// silently and return false.
				StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_6 + ex.Message;
			}
			return false;
		}
		finally
		{
			_applying = false;
			// An automatic apply skipped during this run restarts the debounce, so the latest
			// edits are applied once this run ends.
			if (_pendingAutoApply)
			{
				_pendingAutoApply = false;
				_applyTimer.Start();
			}
		}
	}

	private void Close_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}
}
