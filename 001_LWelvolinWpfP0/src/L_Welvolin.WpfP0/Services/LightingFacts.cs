/*
 * Passes keyboard firmware effect queries through to KeyboardFirmwareEffects unchanged, so service
 * code reaches them through one class.
 */
using CalleVel.Contracts;

namespace L_Welvolin.WpfP0.Services;

internal static class LightingFacts
{
    /// <summary>
    /// Returns whatever list KeyboardFirmwareEffects selects for this keyboard type.
    /// </summary>
    internal static IReadOnlyList<(string Value, string Label)> VisibleFirmwareKeyboardEffects(int keyboardType) =>
        KeyboardFirmwareEffects.Visible(keyboardType);

    internal static IReadOnlyList<(string Value, string Label)> SingleZoneFirmwareKeyboardEffects =>
        KeyboardFirmwareEffects.SingleZone;

    internal static bool IsSingleZoneRgb(int keyboardType) =>
        KeyboardFirmwareEffects.IsSingleZoneRgb(keyboardType);

    internal static bool IsSingleColorEffect(string effect) =>
        KeyboardFirmwareEffects.IsSingleColorEffect(effect);
}
