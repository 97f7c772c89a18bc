/*
 * Builds the liquid-cooling light profiles offered for a machine and sends the chosen profile and
 * color to the service. Options and ApplyAsync use the same capability tests, so fan profiles are
 * listed only where SupportsFanEffects holds and are refused elsewhere. The profile is read from
 * AppConfig, and the color is read from and saved to it.
 */
using CalleVel;
using CalleVel.Hardware;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using L_Welvolin.WpfP0.Resources;
using static L_Welvolin.WpfP0.Resources.WpfStrings;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// IsCustom is set only on the two custom_* head options, the same names the IsCustom(profile)
    /// string test accepts.
    /// </summary>
    internal sealed record LiquidLightOption(string Profile, string Label, bool IsCustom = false);

    internal static class LiquidCoolingLightService
    {
        internal const string ProfileKey = "lc_light_profile";
        internal const string ColorKey = "lc_light_color";
        internal const int DefaultColorArgb = unchecked((int)0xFF00FFFF);

        private static readonly LiquidLightOption[] HeadOptions =
        {
            new("cyan_static", L("青色常亮", "Cyan solid")),
            new("cyan_breath", L("青色呼吸", "Cyan breathing")),
            new("colorful", L("七彩", "Colorful")),
            new("colorful_breath", L("七彩呼吸", "Colorful breathing")),
            new("custom_static", L("自定义常亮", "Custom solid"), true),
            new("custom_breath", L("自定义呼吸", "Custom breathing"), true)
        };

        private static readonly LiquidLightOption[] FanOptions =
        {
            new("fan_rotate", L("风扇旋转", "Fan spin")),
            new("fan_rainbow", L("风扇彩虹", "Fan rainbow"))
        };

        /// <summary>
        /// Builds a new list on each call: six head options, then the two fan options if supported,
        /// then "off" last. That gives 7 entries without fan support and 9 with it.
        /// </summary>
        internal static IReadOnlyList<LiquidLightOption> Options(CalleVel.Hardware.WelvolinHw? hw)
        {
            var list = new List<LiquidLightOption>(HeadOptions);
            if (SupportsFanEffects(hw))
            {
                list.AddRange(FanOptions);
            }
            list.Add(new LiquidLightOption("off", L("关闭", "Off")));
            return list;
        }

        /// <summary>
        /// Requires liquid cooling plus some sign of lighting: a status seen, a non-negative head
        /// or fan mode, or else all three LED components non-negative. A single negative component
        /// with no other sign yields false.
        /// </summary>
        internal static bool SupportsColor(CalleVel.Hardware.WelvolinHw? hw)
        {
            if (hw == null || !hw.SupportsLiquidCooling) return false;
            if (hw.LcLightingStatusSeen || hw.LcHeadLightMode >= 0 || hw.LcFanLightMode >= 0) return true;
            return hw.LcLedRed >= 0 && hw.LcLedGreen >= 0 && hw.LcLedBlue >= 0;
        }

        internal static bool SupportsFanEffects(CalleVel.Hardware.WelvolinHw? hw)
            => hw?.LcFanLightingSupported ?? false;

        /// <summary>
        /// An unset or null value reads as an empty string, which matches none of the profile
        /// names.
        /// </summary>
        internal static string SavedProfile => AppConfig.GetString(ProfileKey, "") ?? "";

        internal static Color SavedColor =>
            Color.FromArgb(AppConfig.Get(ColorKey, DefaultColorArgb));

        internal static void SaveColor(Color color) => AppConfig.Set(ColorKey, color.ToArgb());

        internal static bool IsCustom(string profile) =>
            string.Equals(profile, "custom_static", StringComparison.Ordinal) ||
            string.Equals(profile, "custom_breath", StringComparison.Ordinal);

        internal static bool IsFanEffect(string profile) =>
            string.Equals(profile, "fan_rotate", StringComparison.Ordinal) ||
            string.Equals(profile, "fan_rainbow", StringComparison.Ordinal);

        internal static async Task<bool> ApplyAsync(
            CalleVel.Hardware.WelvolinService? service,
            CalleVel.Hardware.WelvolinHw? hw,
            string profile,
            Color color)
        {
            // Returns false without calling the service when a check fails. Non-fan profiles pass
            // through unchecked, and every call sends persist and mirrorHead.
            if (service == null || !SupportsColor(hw)) return false;
            if (IsFanEffect(profile) && !SupportsFanEffects(hw)) return false;
            // persist:true — 水冷灯效重启后要保留。
            return await service.LcApplyLightProfile(profile, color, persist: true, mirrorHead: true);
        }
    }
}
