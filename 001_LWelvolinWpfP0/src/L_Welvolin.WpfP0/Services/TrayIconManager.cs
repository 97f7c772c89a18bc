/*
 * Holds small records and static helpers for the WPF front end: label lookups for performance
 * modes, power source and battery health text, a startup diagnostics runner, and a check for
 * whether the process was launched at startup. The helpers are independent of each other and share
 * no state except the lazily cached launch flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace L_Welvolin.WpfP0.Services
{
    internal sealed record TrayMenuItem(string Key, string Label);

    internal sealed record ChargeLimitState(
        bool Supported,
        bool Enabled,
        int LowPercent,
        int HighPercent,
        int Mode,
        bool SliderEnabled,
        int DisplayLimitPercent,
        int SelectedModePercent);

    internal static class PerformanceModeLabel
    {
        /// <summary>
        /// Modes 0, 1 and 2 each get their own resource string, while 3 and 4 share one label. Any
        /// other value, such as -1 or 5, shows an em dash instead of throwing.
        /// </summary>
        internal static string Of(int mode) => mode switch
        {
            2 => WpfP0.Resources.WpfStrings.OriginalStyleWindow_Text_23,
            1 => WpfP0.Resources.WpfStrings.OriginalStyleWindow_Text_22,
            0 => WpfP0.Resources.WpfStrings.CustomModeWindow_Content_13,
            3 or 4 => WpfP0.Resources.WpfStrings.NavCustom_Content,
            _ => "—",
        };
    }

    /// <summary>
    /// 外设电池信息（鼠标/键盘等）。Name 为显示名，Source 为来源，Percent 为剩余电量。
    /// </summary>
    internal sealed record PeripheralBatteryInfo(string Name, string Source, int Percent);

    /// <summary>键盘设置意图：Effect=效果键，Light=亮度档，Speed=速度档，ColorArgb=颜色，On=亮/灭。</summary>
    internal sealed record SetKeyboardIntent(string Effect, int Light, int Speed, int ColorArgb, bool On);

    /// <summary>
    /// 灯光设置意图：Topic 区分外设/键盘，其余字段与键盘设置意图相同。</summary>
    internal sealed record SetLightIntent(string Topic, string Effect, int Light, int Speed, int ColorArgb, bool On);

    // 电源来源与电池健康的显示文案映射。
    internal static class SettingsText
    {
        /// <summary>
        /// Arm order matters because the first matching arm wins. The `when` guard covers both
        /// Barrel and Dc, so Barrel with 65 watts gets the formatted wattage text, while Barrel
        /// with null falls through to the plain barrel text. Kinds with no arm of their own get the
        /// generic external text.
        /// </summary>
        internal static string PowerSourceHeadline(CalleVel.Hardware.PowerInputKind kind, int? adapterWatts) => kind switch
        {
            CalleVel.Hardware.PowerInputKind.Battery => CalleVel.Properties.Strings.PowerSourceBattery,
            CalleVel.Hardware.PowerInputKind.Barrel or CalleVel.Hardware.PowerInputKind.Dc when adapterWatts.HasValue =>
                string.Format(CalleVel.Properties.Strings.PowerSourceBarrelWatts,
                    CalleVel.Hardware.PowerInputDecoder.DisplayAdapterWatts(adapterWatts.Value)),
            CalleVel.Hardware.PowerInputKind.Barrel or CalleVel.Hardware.PowerInputKind.Dc => CalleVel.Properties.Strings.PowerSourceBarrel,
            CalleVel.Hardware.PowerInputKind.TypeC when adapterWatts.HasValue =>
                string.Format(CalleVel.Properties.Strings.PowerSourceTypeCWatts,
                    CalleVel.Hardware.PowerInputDecoder.DisplayAdapterWatts(adapterWatts.Value)),
            CalleVel.Hardware.PowerInputKind.TypeC => CalleVel.Properties.Strings.PowerSourceTypeC,
            _ => CalleVel.Properties.Strings.PowerSourceExternal,
        };

        /// <summary>
        /// A null hardware object gives an empty string. A negative cycle count is treated as
        /// unknown and skipped. If neither part qualifies, joining an empty list also gives "".
        /// </summary>
        internal static string BatteryHealthText(CalleVel.Hardware.WelvolinHw hw)
        {
            if (hw is null)
                return "";
            var parts = new List<string>(2);
            if (hw.BatteryCycleCount >= 0)
                parts.Add(string.Format(CalleVel.Properties.Strings.BatteryCycles, hw.BatteryCycleCount));
            if (HasMeaningfulCapacity(hw.BatteryCapacityText))
                parts.Add(hw.BatteryCapacityText);
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Only the leading run of digits and whitespace is read, with the whitespace then dropped.
        /// So "45 000 mWh" becomes 45000 and returns true, while "0 mWh", "N/A" and a digit run too
        /// long for a long all return false.
        /// </summary>
        internal static bool HasMeaningfulCapacity(string? capacityText)
        {
            if (string.IsNullOrWhiteSpace(capacityText))
                return false;
            string digits = new string(capacityText.TakeWhile(c => char.IsDigit(c) || char.IsWhiteSpace(c)).Where(char.IsDigit).ToArray());
            return digits.Length > 0 && long.TryParse(digits, out long value) && value > 0;
        }
    }

    /// <summary>
    /// 启动后的诊断：依次记录各项状态日志，单项失败只记日志，不影响启动。
    /// </summary>
    internal static class StartupDiagnosticsService
    {
        /// <summary>
        /// Each probe is wrapped on its own, so a throwing probe is logged and the later probes
        /// still run in the listed order.
        /// </summary>
        internal static void Run()
        {
            Try(WpfP0.Services.UiQaShowAll.LogStartupState, nameof(WpfP0.Services.UiQaShowAll));
            Try(CalleVel.Hardware.Force30Perf.LogStartupState, nameof(CalleVel.Hardware.Force30Perf));
            Try(CalleVel.Hardware.LightCompatibilitySwitches.LogStartupState, nameof(CalleVel.Hardware.LightCompatibilitySwitches));
            Try(CalleVel.Hardware.KeyboardCtrlPublishSwitch.LogStartupState, nameof(CalleVel.Hardware.KeyboardCtrlPublishSwitch));
            Try(CalleVel.Hardware.KeyboardCtrlBlockCountSwitch.LogStartupState, nameof(CalleVel.Hardware.KeyboardCtrlBlockCountSwitch));
            Try(CalleVel.Hardware.MachineProbeReadOnly.LogOnce, nameof(CalleVel.Hardware.MachineProbeReadOnly));
            Try(ModelScopeDiagnosticsService.LogStatus, "ModelScope");
        }
        /// <summary>
        /// Catches every exception type and logs only its type name and message, never rethrowing,
        /// so startup continues.
        /// </summary>
        private static void Try(Action action, string name)
        {
            try { action(); }
            catch (Exception ex) { Logger.WriteLine($"[diag] 启动诊断 {name} 失败（不影响启动）：{ex.GetType().Name} {ex.Message}"); }
        }
    }

    // 命令行带 startup 参数时视为开机自启动，此时抑制自动弹窗。
    internal static class StartupPopupGate
    {
        /// <summary>
        /// The argument list is scanned once, on first access, and the result is cached for the
        /// process lifetime. A match needs the whole argument to equal "startup", ignoring case, so
        /// "--startup" does not count.
        /// </summary>
        private static readonly System.Lazy<bool> _startupLaunch = new(() =>
        {
            foreach (string arg in System.Environment.GetCommandLineArgs())
            {
                if (string.Equals(arg, "startup", System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        });

        internal static bool IsStartupLaunch => _startupLaunch.Value;
        /// <summary>
        /// This currently has exactly the same value as IsStartupLaunch.
        /// </summary>
        internal static bool SuppressAutomaticPopup => IsStartupLaunch;
    }
}
