/*
 * Immutable records that carry a snapshot of tray menu state: the custom entries, each with an id,
 * label and checked flag, and the mode numbers and visibility or on flags for each section.
 */
using System.Collections.Generic;

namespace L_Welvolin.WpfP0
{
    internal sealed record TrayCustomItem(string Id, string Label, bool Checked);

    /// <summary>
    /// The last three flags have defaults (visible, visible, unlocked), so callers may leave them
    /// out.
    /// </summary>
    internal sealed record TrayMenuState(
        int CurrentMode,
        string CustomRootText,
        IReadOnlyList<TrayCustomItem> CustomItems,
        bool FanBoostVisible,
        bool FanBoostOn,
        bool GpuVisible,
        int GpuMode,
        bool KeyboardLightVisible,
        bool OverlayOn,
        bool SilentTurboVisible,
        bool SilentTurboOn,
        bool TurboVisible,
        bool GpuDirectVisible = true,
        bool GpuEcoVisible = true
        , bool OverlayLocked = false);
}
