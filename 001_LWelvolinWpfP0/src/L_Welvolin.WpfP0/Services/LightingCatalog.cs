/*
 * Supplies the fixed option lists the lighting settings bind to: each effect list pairs a stored
 * value (an effect name or a numeric id) with a localized label, and the timer lists pair labels
 * with durations. Most lists are static, but CurrentLogoEffects chooses a logo list from the
 * detected logo light and the dGPU lineage, and VisibleHidEffects narrows the HID list by keyboard
 * type. LightEffectColorMode turns a stored effect name into the color mode number sent with it.
 */
using CalleVel;
using CalleVel.Gpu;
using CalleVel.Hardware;
using CalleVel.Properties;
using static CalleVel.Contracts.KeyboardFirmwareEffects;

namespace L_Welvolin.WpfP0.Services;

// =============================================================================
// Lighting picklists for the ZONE, LOGO, LIGHTBAR, HINGE, SYNC and RGB_HID
// effect selectors, plus the idle timer options.
// =============================================================================
internal static class LightingCatalog
{
    // ---- ZONE lightbar ------------------------------------------------------
    internal static readonly (string, string)[] LightbarEffects =
    [
        ("Single", Strings.EffectSingle),
        ("Breathing", Strings.EffectBreathing),
        ("Wave", Strings.EffectWave),
        ("Impact", Strings.EffectImpact),
        ("Raindrop", Strings.EffectMeteor),
    ];

    // LOGO path: basic effect set
    internal static readonly (string, string)[] LogoEffects =
    [
        ("Single", Strings.EffectSingle),
        ("Breathing", Strings.EffectBreathing),
        ("Mix", Strings.EffectMix),
    ];

    /// <summary>
    /// Extended logo effect set for Gen40 dGPU hardware.
    /// </summary>
    internal static readonly (string, string)[] LogoEffectsGen40 =
    [
        ("Single", Strings.EffectSingle),
        ("ColorMarquee", Strings.EffectRainbow),
        ("Breathing", Strings.EffectBreathing),
        ("Wave", Strings.EffectWave),
        ("Impact", Strings.EffectImpact),
        ("Raindrop", Strings.EffectMeteor),
    ];

    /// <summary>
    /// Logo effects for the detected logo light kind; when the kind is not
    /// conclusive, the dGPU generation decides between the two sets.
    /// </summary>
    internal static (string Value, string Display)[] CurrentLogoEffects()
    {
        // Read once so that the detector and the fallback test below both see the same hardware
        // snapshot.
        var hw = WpfBackend.Hw;

        // A conclusive detection wins outright; any other kind falls through to the lineage test
        // below.
        switch (LogoLightDetector.Detect(hw))
        {
            case LogoLightKind.ZipperFull_0x8A5Gateway: return LogoEffectsGen40;
            case LogoLightKind.StaticSingle_0x6305: return LogoEffects;
        }

        // With hardware info, the set is Gen40 only when the hardware does not use Obtaza and the
        // dGPU is Gen40 or Gen50. Without it, the model must not be on the Obtaza whitelist and
        // the "dgpu_generation" setting must equal "Gen40", ignoring case. For example, "gen40"
        // passes, while "Gen50" or a missing setting gives the basic set.
        var lineageGen40 = hw is not null
            ? !hw.UsesObtaza && hw.DgpuGeneration is DgpuGenerationKind.Gen40 or DgpuGenerationKind.Gen50
            : !ObtazaBackend.IsObtazaModelWhitelisted(out _) &&
              string.Equals(AppConfig.GetString("dgpu_generation", null), "Gen40", StringComparison.OrdinalIgnoreCase);
        if (!lineageGen40)
        {
            return LogoEffects;
        }

        return LogoEffectsGen40;
    }

    // HINGE — light-bar effect set.
    internal static readonly (string, string)[] HingeEffects =
    [
        ("Single", Strings.EffectSingle),
        ("Breathing", Strings.EffectBreathing),
        ("Wave", Strings.EffectWave),
        ("Impact", Strings.EffectImpact),
        ("Raindrop", Strings.EffectMeteor),
    ];

    // SYNC — Single/Breathing/Wave/Dawn effect set.
    internal static readonly (string, string)[] SyncEffects =
    [
        ("Single", Strings.EffectSingle),
        ("Breathing", Strings.EffectBreathing),
        ("Wave", Strings.EffectWave),
        ("Dawn", Strings.LightEffectDawn),
    ];

    // ---- RGB_HID ColorStrip effects -----------------------------------------
    internal static readonly (int, string)[] HidEffects =
    [
        (1, Strings.EffectFlowRainbow),
        (9, Strings.EffectStatic),
        (0, Strings.EffectBreathing),
        (2, Strings.EffectBlink),
        (3, Strings.EffectReactive),
        (4, Strings.EffectRainbowWheel),
        (5, Strings.EffectLightning),
        (6, Strings.EffectFlame),
        (7, Strings.EffectRaindrop),
        (8, Strings.EffectMatrix),
    ];

    /// <summary>
    /// A subset of HidEffects with the same ids, 9 for static and 0 for breathing, so a saved id
    /// stays valid when the list narrows.
    /// </summary>
    internal static readonly (int, string)[] HidSingleZoneEffects =
    [
        (9, Strings.EffectStatic),
        (0, Strings.EffectBreathing)
    ];

    /// <summary>
    /// Array order is display order, not id order, which is why id 9 appears second in the full
    /// list.
    /// </summary>
    internal static (int Id, string Label)[] VisibleHidEffects(int keyboardType) =>
        IsSingleZoneRgb(keyboardType) ? HidSingleZoneEffects : HidEffects;

    /// <summary>
    /// Names not listed fall to 0. For example, "Single" gives 1, "Breathing" gives 7, and "Wave"
    /// or "Dawn" gives 0. "ColorMarquee" is the stored value behind the Rainbow label in
    /// LogoEffectsGen40.
    /// </summary>
    internal static int LightEffectColorMode(string effect) => effect switch
    {
        "Single" or "Raindrop" or "Mix" => 1,
        "Rainbow" or "Breathing" or "Impact" or "ColorMarquee" => 7,
        _ => 0,
    };

    // ---- Idle close timer (each entry sets BOTH the minute AND second
    //      setting; `label` is the display string) ---------------------------
    internal static readonly (string Label, int Minutes, int Seconds)[] LightingCloseTimerOptions =
    [
        (Strings.Off, 0, 0),
        (Strings.IdleOff10Sec, 0, 10),
        (Strings.IdleOff15Sec, 0, 15),
        (Strings.IdleOff20Sec, 0, 20),
        (Strings.IdleOff30Sec, 0, 30),
        (Strings.IdleOff45Sec, 0, 45),
        (Strings.IdleOff1Min, 1, 60),
        (Strings.IdleOff2Min, 2, 120),
        (Strings.IdleOff5Min, 5, 300),
        (Strings.IdleOff10Min, 10, 600),
        (Strings.IdleOff15Min, 15, 900),
        (Strings.IdleOff20Min, 20, 1200),
        (Strings.IdleOff30Min, 30, 1800),
        (Strings.IdleOff45Min, 45, 2700),
        (Strings.IdleOff1Hour, 60, 3600),
        (Strings.IdleOff2Hour, 120, 7200),
        (Strings.IdleOff3Hour, 180, 10800),
    ];
    // ---- Keyboard idle AUTO-OFF picklist; every entry is a seconds value ---
    internal static readonly (string Label, int Seconds)[] KeyboardAutoOffOptions =
    [
        (Strings.Off, 0),
        (Strings.IdleOff10Sec, 10),
        (Strings.IdleOff15Sec, 15),
        (Strings.IdleOff20Sec, 20),
        (Strings.IdleOff30Sec, 30),
        (Strings.IdleOff45Sec, 45),
        (Strings.IdleOff1Min, 60),
        (Strings.IdleOff2Min, 120),
        (Strings.IdleOff5Min, 300),
        (Strings.IdleOff10Min, 600),
        (Strings.IdleOff15Min, 900),
        (Strings.IdleOff20Min, 1200),
        (Strings.IdleOff30Min, 1800),
        (Strings.IdleOff45Min, 2700),
        (Strings.IdleOff1Hour, 3600),
        (Strings.IdleOff2Hour, 7200),
        (Strings.IdleOff3Hour, 10800),
    ];
}
