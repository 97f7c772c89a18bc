/*
 * Holds constant topic strings, each a name followed by "/Ctrl", so every caller uses the same
 * exact spelling.
 */
namespace L_Welvolin.WpfP0.Services;

internal static class LightingTopics
{
    internal const string Keyboard = "Keyboard/Ctrl";
    internal const string Lightbar = "HidLightbar/Ctrl";
    internal const string Logo = "HidLightbar_Logo/Ctrl";
    internal const string Hinge = "HidLightbar_Hinge/Ctrl";
    internal const string Sync = "HidLightbar_Sync/Ctrl";
}
