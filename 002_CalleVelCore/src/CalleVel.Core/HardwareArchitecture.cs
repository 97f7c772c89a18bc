/*
 * Builds a snapshot of which hardware features a device exposes. It combines capability flags and
 * status-seen flags from the hardware object with cached probe results from static EC and ACPI
 * helpers. FeatureProbe.From reads each source once and passes the values positionally into the
 * record. Nullable booleans keep "unknown" apart from a known true or false.
 */
using System.Collections.Concurrent;
using CalleVel.Contracts;
using CalleVel.Hardware;

namespace CalleVel.Hardware.Architecture;

/// <summary>
/// From fills every parameter by position, so adding, removing or reordering a parameter here must
/// be mirrored there. The defaults cover every parameter after the fifth.
/// </summary>
internal sealed record FeatureProbe(
    bool GcuConnected,
    bool LogoLightCapability,
    bool LogoLightSeen,
    bool? LightbarMbLogoSupport,
    bool? EcLogoEvidence,
    bool LightbarCapability = false,
    bool LightbarSeen = false,
    bool? EcLightbarEvidence = null,
    bool HingeCapability = false,
    bool SyncCapability = false,
    bool KeyboardCapability = false,
    bool LocalDimmingCapability = false,
    bool LocalDimmingSeen = false,
    bool LcdOverdriveCapability = false,
    bool LcdOverdriveSeen = false,
    bool DisplayEffectProfile = false,
    bool ColorCalibrationCapability = false,
    bool ColorCalibrationSeen = false,
    bool? LocalDimmingSupport = null,
    bool? LcdOverdriveSupport = null,
    bool? EcLocalDimmingSupport = null,
    bool? EcLcdOverdriveSupport = null,
    bool? EcKeyboardEvidence = null,
    IteLightingCapability? IteCapability = null,
    string EcKeyboardKind = "",
    bool GpuModeCapability = false,
    bool GpuHotSwapCapability = false,
    bool IgpuOnlyCapability = false,
    bool PerfTuningCapability = false,
    bool ProfileAvailableCapability = false,
    bool TurboModeCapability = false,
    FeatureAvailability SilentTurboAvailability = FeatureAvailability.Unknown,
    bool? MbaLogoSupport = null)
{
    internal static FeatureProbe From(WelvolinHw? hw)
    {
        // With no hardware object, only the first eight values are given and the rest take their
        // defaults. The flags come out false or null, EcKeyboardKind is empty and
        // SilentTurboAvailability is Unknown.
        if (hw == null) return new FeatureProbe(false, false, false, null, null, false, false, null);
        var caps = hw.Capabilities;
        bool gcu = hw.IsGcuConnected;
        bool logoPresent = caps?.LogoLight == true;
        bool logoSeen = hw.LogoLightStatusSeen;
        bool? logoMb = hw.LightbarMbLogoSupport;
        bool? logoEc = hw.EcLogoEvidence;
        // Either a plain or an RGB lightbar capability counts, and a null capability set yields
        // false.
        bool lightbarPresent = caps != null
            && (caps.Lightbar || caps.RgbLightbar);
        bool lightbarSeen = hw.LightbarStatusSeen;
        // Null when no cached lightbar state is available; otherwise the cached on/off value.
        bool? lightbarEc = IteLightingLocal.TryGetLightbarCached(out bool lbOn)
            ? lbOn
            : null;

        bool hingePresent = hw.SupportsHingeLight;
        bool syncPresent = hw.SupportsSyncLight;
        bool keyboardPresent = hw.SupportsKeyboard;

        bool ldPresent = caps != null && caps.LocalDimming;
        bool ldSeen = hw.LocalDimmingSeen;
        bool overdrivePresent = caps != null && caps.LcdOverdrive;
        bool overdriveSeen = hw.LcdOverdriveSeen;
        // True as soon as at least one display effect profile is listed.
        bool displayEffectProfile = hw.DisplayEffectProfiles.Count > 0;
        bool colorPresent = caps != null && caps.ColorCalibration;
        bool colorSeen = hw.ColorCalibrationSeen;
        bool? ldSupportCached = hw.LocalDimmingSupport;
        bool? overdriveSupportCached = hw.LcdOverdriveSupport;
        bool? localDimmingCached = AcpiDisplaySwitch.LocalDimmingSupportCached;
        bool? ecOverdriveCached = AcpiDisplaySwitch.LcdOverdriveSupportCached;
        // Until the keyboard kind has been probed, controllability is null rather than false. The
        // kind string passed later uses the same gate and is empty in that case.
        bool? ecKbdCached = GcuEcKeyboard.KindProbed
            ? GcuEcKeyboard.ControllableProbed
            : null;

        // Perf tuning counts as present if either CPU tuning or fan settings is set. A null
        // capability set gives false for every capability flag and Unknown for silent turbo.
        return new FeatureProbe(
            gcu,
            logoPresent,
            logoSeen,
            logoMb,
            logoEc,
            lightbarPresent,
            lightbarSeen,
            lightbarEc,
            hingePresent,
            syncPresent,
            keyboardPresent,
            ldPresent,
            ldSeen,
            overdrivePresent,
            overdriveSeen,
            displayEffectProfile,
            colorPresent,
            colorSeen,
            ldSupportCached,
            overdriveSupportCached,
            localDimmingCached,
            ecOverdriveCached,
            ecKbdCached,
            hw.IteCapability,
            GcuEcKeyboard.KindProbed ? GcuEcKeyboard.Kind.ToString() : "",
            caps?.DgpuDirect == true,
            caps?.GpuHotSwap == true,
            caps?.IgpuOnly == true,
            caps?.CpuPerformanceTuning == true || caps?.FanSettings == true,
            caps?.ProfileAvailable == true,
            caps?.TurboMode == true,
            caps?.SilentTurboAvailability ?? FeatureAvailability.Unknown,
            hw.MbaLogoSupport);
    }
}
