using System;
using System.Drawing;
using CalleVel.Hardware;

namespace CalleVel.Contracts;

/// <summary>kbLight 強制 GCU 路徑的決策；獨立抽出以便測試。</summary>
internal static class KeyboardLightPathPolicy
{
    /// <summary>
    /// 是否該跳過 HID 路徑、直接走 kbLight WMI 的 ApplyFixedKeyboardLight。
    /// 涵蓋兩種情境：
    /// 1) HID 不支援且未連線；
    /// 2) HID 宣稱支援且已連線，但亮度設定沒能真的生效（hidBrightnessTookEffect == false）。
    /// Service 不可達時一律回 false。
    /// </summary>
    internal static bool ShouldUseGcuKeyboardFallback(
        FeatureAvailability hid,
        bool hidConnected,
        bool serviceConnected,
        bool hidBrightnessTookEffect)
    {
        // An unreachable service disables both fallback cases, so this check must stay first.
        if (!serviceConnected) return false;
        if (hid == FeatureAvailability.Unsupported && !hidConnected) return true;
        // HID claims support and is connected, but the brightness write did not stick, so the WMI
        // path is used instead.
        if (hid == FeatureAvailability.Supported && hidConnected && !hidBrightnessTookEffect) return true;
        // Mixed states stay on the HID path, such as Unsupported but connected, or Supported but
        // disconnected.
        return false;
    }
}

/// <summary>
/// 單一燈光分區（主燈 / kbLight）的完整持久化快照。
/// </summary>
/// <param name="Effect">效果名稱。</param>
/// <param name="Light">亮度檔 0–4。</param>
/// <param name="Speed">速度。</param>
/// <param name="ColorArgb">單色 ARGB。</param>
/// <param name="PowerOn">是否開燈。</param>
/// <param name="ManualIndexes">手動模式的色索引。</param>
/// <param name="BreathingIndex">呼吸模式色 1-4。1=白 2=紅 3=綠 4=藍。</param>
/// <param name="MonochromeIndex">單色預設索引 1–29，對應 <c>ManualPalette</c>。</param>
/// <param name="UsePresetColor">true=以 <c>MonochromeIndex</c> 為下發用色。</param>
/// <param name="PowerExplicit">電源狀態是否為明確指定。</param>
/// <param name="MixColors">循環顏色模式的 ARGB 色表。</param>
/// <param name="BrightnessPct">亮度百分比 0-100。-1=從 Light 反推（Light×25）。</param>
internal record struct LightChannelSettings(
    string Effect, int Light, int Speed, int ColorArgb, bool PowerOn,
    int[]? ManualIndexes = null, int BreathingIndex = 1, int MonochromeIndex = 4,
    bool UsePresetColor = false, bool PowerExplicit = false, int[]? MixColors = null,
    int BrightnessPct = -1)
{
    internal static readonly int[] DefaultManualIndexes = [1, 5, 9, 13, 21, 25];

    internal static readonly int[] DefaultMixColors =
        [Color.FromArgb(255, 0, 0).ToArgb(), Color.FromArgb(255, 165, 0).ToArgb(), Color.FromArgb(255, 255, 0).ToArgb(),
         Color.FromArgb(0, 255, 0).ToArgb(), Color.FromArgb(0, 255, 255).ToArgb(), Color.FromArgb(0, 0, 255).ToArgb(),
         Color.FromArgb(139, 0, 255).ToArgb()];

    /// <summary>
    /// The order must match BreathingIndex 1–4: white, red, green, blue.
    /// </summary>
    internal static readonly int[] BreathingPalette =
        [Color.FromArgb(255, 255, 255).ToArgb(), Color.FromArgb(255, 0, 0).ToArgb(),
         Color.FromArgb(0, 255, 0).ToArgb(), Color.FromArgb(0, 0, 255).ToArgb()];

    /// <summary>
    /// The 29 entries are addressed by MonochromeIndex minus one.
    /// </summary>
    internal static readonly int[] ManualPalette =
        [Color.FromArgb(211, 6, 7).ToArgb(), Color.FromArgb(207, 44, 5).ToArgb(), Color.FromArgb(220, 77, 7).ToArgb(), Color.FromArgb(119, 51, 4).ToArgb(),
         Color.FromArgb(213, 91, 10).ToArgb(), Color.FromArgb(206, 105, 3).ToArgb(), Color.FromArgb(206, 147, 3).ToArgb(), Color.FromArgb(122, 105, 4).ToArgb(),
         Color.FromArgb(212, 169, 6).ToArgb(), Color.FromArgb(165, 184, 4).ToArgb(), Color.FromArgb(100, 210, 6).ToArgb(), Color.FromArgb(70, 107, 16).ToArgb(),
         Color.FromArgb(5, 211, 8).ToArgb(), Color.FromArgb(3, 207, 68).ToArgb(), Color.FromArgb(2, 207, 147).ToArgb(), Color.FromArgb(50, 103, 111).ToArgb(),
         Color.FromArgb(4, 210, 211).ToArgb(), Color.FromArgb(5, 151, 213).ToArgb(), Color.FromArgb(9, 74, 215).ToArgb(), Color.FromArgb(1, 42, 96).ToArgb(),
         Color.FromArgb(7, 9, 214).ToArgb(), Color.FromArgb(67, 4, 209).ToArgb(), Color.FromArgb(147, 4, 208).ToArgb(), Color.FromArgb(91, 39, 84).ToArgb(),
         Color.FromArgb(211, 8, 214).ToArgb(), Color.FromArgb(211, 6, 150).ToArgb(), Color.FromArgb(215, 14, 80).ToArgb(), Color.FromArgb(149, 8, 4).ToArgb(),
         Color.FromArgb(6, 8, 10).ToArgb()];

    /// <summary>目前應回復的亮度 0–100。BrightnessPct 未設定（小於 0）時退回 Light×25。</summary>
    internal int RestoreBrightnessPercent
    {
        get
        {
            // An unset percentage (any negative value) is derived from the 0–4 level, clamped
            // first. For example, Light 3 gives 75, and Light 7 clamps to 4 and gives 100.
            if (BrightnessPct < 0) return Math.Clamp(Light, 0, 4) * 25;
            // An explicit percentage is clamped, so 150 is restored as 100.
            return Math.Clamp(BrightnessPct, 0, 100);
        }
    }

    /// <summary>
    /// 實際要顯示的顏色：UsePresetColor 且 MonochromeIndex 在 1–29 時取 ManualPalette 對應色，否則為 ColorArgb。
    /// </summary>
    internal int EffectiveColorArgb()
    {
        // MonochromeIndex is 1-based, so 29 is the last palette entry. An out-of-range index such
        // as 0 falls back to ColorArgb instead of throwing.
        if (UsePresetColor && MonochromeIndex >= 1 && MonochromeIndex <= 29)
            return ManualPalette[MonochromeIndex - 1];
        return ColorArgb;
    }
}
