/*
 * Immutable records describe a display's current state and the options offered for calibration,
 * display effects, quick switches and idle lighting, with value equality over all fields.
 */
using System.Collections.Generic;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// Each feature has its own Supported flag beside its state, so a false state alone doesn't show
/// whether the feature exists.
/// </summary>
internal sealed record DisplaySnapshot(
	int ScreenWidth,
	int ScreenHeight,
	int CurrentRefreshHz,
	int MaxRefreshHz,
	int MinRefreshHz,
	bool AutoRefresh,
	int Brightness,
	bool BrightnessSupported,
	bool LcdOverdriveSupported,
	bool LcdOverdrive,
	bool LocalDimmingSupported,
	bool LocalDimming,
	bool FhdSupported,
	bool FhdOn,
	bool HdrSupported,
	bool HdrOn,
	int ColorCalibrationLevel,
	bool ColorCalibrationSupported);

internal sealed record CalibrationOption(int Mode, string Label, bool Custom);
internal sealed record DisplayEffectOption(string Mode, string Label);
internal sealed record QuickSwitchItem(string Key, string Label);
internal sealed record QuickSwitchGroup(string Title, IReadOnlyList<QuickSwitchItem> Items);
/// <summary>
/// Minutes and IdleSeconds are stored independently, and nothing here keeps them consistent.
/// </summary>
internal sealed record LightIdleOption(string Label, int Minutes, int IdleSeconds);
