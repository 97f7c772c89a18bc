/*
 * Decides which keyboard lighting effects to offer for a keyboard type number. A type of zero or
 * less is first replaced by the hardware's custom keyboard type, or by 1 on WujieSmuApu machines.
 * The result is named through the ordinal table and classified, and the class picks one of four
 * effect tables. When LightCompatibilitySwitches.KeyboardKindModelEnabled is off, classification
 * is skipped and only types 1 and 2 get the reduced single-zone list.
 */
using System;
using CalleVel.Hardware;
using CalleVel.Properties;

namespace CalleVel.Contracts;

internal static class KeyboardFirmwareEffects
{
    // 官方 GCU/键库类型决定可见效果。

    // 按 effect id 判断是否使用单一颜色；Rainbow/Aurora/Gaming 忽略颜色。
    internal static bool IsSingleColorEffect(string effect)
    {
        // Null, empty or whitespace ids are not single-color. Any other id, including an unknown
        // one, falls to the default and counts as single-color.
        if (string.IsNullOrWhiteSpace(effect)) return false;
        return effect switch
        {
            "Rainbow" or "Aurora" or "Gaming" => false,
            _ => true, // Single / Breathing / Wave / Reactive / Ripple / Raindrop / Marquee / Spark
        };
    }

    /// <summary>
    /// An id is known when it appears in any of the four tables, compared ordinally, so case must
    /// match exactly.
    /// </summary>
    internal static bool Contains(string id)
    {
        if (Exists(All, id) || Exists(SingleZone, id)) return true;
        return Exists(FourZone, id) || Exists(FourZoneSingleColor, id);
    }

    /// <summary>
    /// Full set used for per-key keyboards and for any type that does not classify as a zone kind.
    /// Key holds the localized label from Strings.
    /// </summary>
    internal static readonly (string Id, string Key)[] All =
    [
        ("Single", Strings.EffectSingle), ("Breathing", Strings.EffectBreathing),
        ("Wave", Strings.EffectWave), ("Reactive", Strings.EffectReactive),
        ("Rainbow", Strings.EffectRainbow), ("Ripple", Strings.EffectRipple),
        ("Raindrop", Strings.EffectRaindrop), ("Marquee", Strings.EffectMarquee),
        ("Spark", Strings.EffectSpark), ("Aurora", Strings.EffectAurora),
        ("Gaming", Strings.EffectGaming)
    ];
    /// <summary>
    /// The only table containing Manual, while FourZone is the only one with Mix and Flash.
    /// </summary>
    internal static readonly (string Id, string Key)[] SingleZone =
    [
        ("Single", Strings.EffectSingle), ("Breathing", Strings.EffectBreathing),
        ("Rainbow", Strings.EffectRainbow), ("Manual", Strings.EffectManual)
    ];
    internal static readonly (string Id, string Key)[] FourZone =
    [
        ("Single", Strings.EffectSingle), ("Breathing", Strings.EffectBreathing),
        ("Wave", Strings.EffectWave), ("Rainbow", Strings.EffectRainbow),
        ("Mix", Strings.EffectMix), ("Flash", Strings.LightEffectFlash)
    ];
    internal static readonly (string Id, string Key)[] FourZoneSingleColor =
    [
        ("Single", Strings.EffectSingle)
    ];

    // RGBKB_Type 序号表。未知或缺失的类型按 Normal（per-key）处理。
    private static readonly string[] RgbkbTypeOrdinals =
    [
        "Normal",                 // 0
        "SingleZone",             // 1
        "FourZone",               // 2
        "FourZoneSingleColor",    // 3
        "MEZone_1st",             // 4
        "MEZone_2nd_101",         // 5
        "MEZone_2nd_102",         // 6
        "MEZone_3p1nd_101",       // 7
        "MEZone_3p1nd_102",       // 8
        "MEZone_3p1nd_103",       // 9
        "MEZone_3p1nd_104",       // 10
        "MEZone_2p1nd_85",        // 11
        "MEZone_2p1nd_86",        // 12
        "MEZone_2p1nd_87",        // 13
        "MEZone_2p1nd_88",        // 14
        "MEZone_2p2nd",           // 15
        "MEZone_Lighbar",         // 16
        "MEZone_2p2nd_97",        // 17
        "MEZone_2p2nd_98",        // 18
        "MEZone_2p2nd_99",        // 19
        "MEZone_2p2nd_100",       // 20
        "MEZone_3nd_98",          // 21
        "MEZone_3nd_99",          // 22
        "MEZone_Lighbar2",        // 23
        "MEZone_Lighbar3",        // 24
        "MEZone_Lighbar4",        // 25
        "MEZone_Lighbar4_logo",   // 26
        "MEZone_Lighbar4_hinge",  // 27
        "MEZone_Lighbar4_sync",   // 28
    ];

    /// <summary>
    /// Every MEZone name, whether in PerKeyTypes or not (for example MEZone_1st), ends up as PerKey
    /// in Classify.
    /// </summary>
    private enum KeyboardKind
    {
        PerKey,
        SingleZone,
        FourZone,
        FourZoneSingleColor
    }

    // 按 per-key 处理的 MEZone 型号。
    private static readonly string[] PerKeyTypes =
    [
        "MEZone_2nd_101",
        "MEZone_2nd_102",
        "MEZone_2p1nd_85",
        "MEZone_2p1nd_86",
        "MEZone_2p1nd_87",
        "MEZone_2p1nd_88",
        "MEZone_2p2nd_97",
        "MEZone_2p2nd_98",
        "MEZone_2p2nd_99",
        "MEZone_2p2nd_100",
        "MEZone_3nd_98",
        "MEZone_3nd_99",
        "MEZone_3p1nd_101",
        "MEZone_3p1nd_102",
        "MEZone_3p1nd_103",
        "MEZone_3p1nd_104",
    ];

    /// <summary>
    /// Positive types are returned as they are. For example, type 0 with CustomizeKeyboardType 2
    /// gives 2. With CustomizeKeyboardType 0 on a WujieSmuApu machine it gives 1, and otherwise the
    /// original value is returned.
    /// </summary>
    internal static int EffectiveKeyboardType(int keyboardType)
    {
        if (keyboardType > 0) return keyboardType;
        // 类型未知时优先使用硬件自定义键盘类型；WujieSmuApu 机型视为单区（1）。
        try
        {
            // A null hardware object, or any exception while reading it, yields the original value
            // instead of propagating.
            var hardware = CalleVel.Program.hw;
            if (hardware == null) return keyboardType;
            if (hardware.CustomizeKeyboardType > 0)
                return hardware.CustomizeKeyboardType;
            return hardware.WujieSmuApu ? 1 : keyboardType;
        }
        catch { return keyboardType; }
    }

    // RGBKB_Type=1 表示 SingleZone。
    internal static bool IsSingleZoneRgb(int keyboardType)
    {
        // With the switch off, types 1 and 2 both count as single zone. With it on, only type 1
        // does, because 2 names FourZone.
        keyboardType = EffectiveKeyboardType(keyboardType);
        if (!LightCompatibilitySwitches.KeyboardKindModelEnabled)
            return keyboardType is 1 or 2;
        return Classify(keyboardType) == KeyboardKind.SingleZone;
    }

    internal static bool IsFourZoneRgb(int keyboardType)
    {
        keyboardType = EffectiveKeyboardType(keyboardType);
        // Without the type model no keyboard is treated as four-zone, not even type 2.
        if (!LightCompatibilitySwitches.KeyboardKindModelEnabled)
            return false;
        return Classify(keyboardType) == KeyboardKind.FourZone;
    }

    // GCU 分区键盘类型为 1 或 2。
    internal static bool IsGcuZoneKeyboardPath(int keyboardType)
    {
        // Unlike the checks above, this ignores the compatibility switch.
        keyboardType = EffectiveKeyboardType(keyboardType);
        return keyboardType is 1 or 2;
    }

    internal static (string Id, string Key)[] Visible(int keyboardType)
    {
        keyboardType = EffectiveKeyboardType(keyboardType);
        if (!LightCompatibilitySwitches.KeyboardKindModelEnabled)
        {
            // 未启用型号键库时，仅 1/2 使用单区集合，其余型号回落到完整能力集。
            return keyboardType is 1 or 2 ? SingleZone : All;
        }

        // Example: type 3 classifies as FourZoneSingleColor and offers only Single, while type 5
        // (MEZone_2nd_101) is PerKey and offers All.
        return Classify(keyboardType) switch
        {
            KeyboardKind.SingleZone => SingleZone, // Single/Breathing/Rainbow/Manual
            KeyboardKind.FourZone => FourZone, // Single/Breathing/Wave/Rainbow/Mix/Flash
            KeyboardKind.FourZoneSingleColor => FourZoneSingleColor, // 四区单色
            _ => All,
        };
    }

    private static KeyboardKind Classify(int keyboardType)
    {
        // A repeat call leaves an already positive type unchanged.
        keyboardType = EffectiveKeyboardType(keyboardType);
        // Negative types and types of 29 or above have no name and are treated as PerKey.
        var name = keyboardType >= 0 && keyboardType < RgbkbTypeOrdinals.Length
            ? RgbkbTypeOrdinals[keyboardType]
            : null;
        if (string.IsNullOrWhiteSpace(name))
            return KeyboardKind.PerKey;

        // Listed MEZone names are matched case-insensitively before the name switch.
        bool isPerKey = Array.Exists(PerKeyTypes, t => string.Equals(t, name, StringComparison.OrdinalIgnoreCase));
        if (isPerKey)
            return KeyboardKind.PerKey;

        // Only SingleZone, FourZone and FourZoneSingleColor map to zone kinds. Normal and every
        // other name fall to PerKey.
        return name.ToUpperInvariant() switch
        {
            "SINGLEZONE" => KeyboardKind.SingleZone,
            "FOURZONE" => KeyboardKind.FourZone,
            "FOURZONESINGLECOLOR" => KeyboardKind.FourZoneSingleColor,
            _ => KeyboardKind.PerKey,
        };
    }

    /// <summary>
    /// Ordinal match: "Single" matches but "single" does not.
    /// </summary>
    private static bool Exists((string Id, string Key)[] table, string id) =>
        Array.Exists(table, e => string.Equals(e.Id, id, StringComparison.Ordinal));
}
