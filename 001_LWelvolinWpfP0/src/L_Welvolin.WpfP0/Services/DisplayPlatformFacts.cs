/*
 * Gathers the display facts that gate the refresh-rate and brightness controls: the Win32 maximum
 * refresh rate, the current rate, and whether WMI brightness is readable.
 */
using CalleVel;
using CalleVel.Display;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>Device-control display gates: Win32 max + WMI probes.</summary>
    internal readonly record struct DisplayPlatformFacts(
        bool WindowsRefreshAvailable,
        int CurrentHz,
        int MaxHz,
        bool WmiBrightnessAvailable)
    {
        internal static DisplayPlatformFacts Read(string screen = null)
        {
            var maxHz = ScreenGateProbe.Win32MaxRefreshRate();
            var cur = ScreenNative.GetRefreshRate(screen);
            var wmi = ScreenGateProbe.WmiBrightnessReadable();
            // A maximum of zero or less marks Windows refresh control as unavailable.
            return new DisplayPlatformFacts(
                WindowsRefreshAvailable: maxHz > 0,
                CurrentHz: cur,
                MaxHz: maxHz,
                WmiBrightnessAvailable: wmi);
        }

        /// <summary>
        /// Hidden only when the maximum is known and does not exceed ScreenControl.MIN_RATE.
        /// </summary>
        internal bool AutoRefreshVisible =>
            MaxHz <= 0 || MaxHz > ScreenControl.MIN_RATE;

        /// <summary>Mirrors <see cref="AutoRefreshVisible"/> but needs no WMI read.</summary>
        internal static bool IsAutoRefreshVisible()
        {
            // Applies the same rule from a single probe call, without building the struct.
            var maxHz = ScreenGateProbe.Win32MaxRefreshRate();
            return maxHz <= 0 || maxHz > ScreenControl.MIN_RATE;
        }
    }
}
