/*
 * Pure decisions for color calibration. ResolveLevel picks the target level, and the level also
 * classifies a device as binary. SupportsReadback says whether a written state can be read back,
 * and StateMatches compares the current state with the request. Decide checks availability first,
 * then whether HDR blocks an enable request, then whether the state already matches.
 */
using CalleVel.Gpu;

namespace CalleVel.Hardware;

/// <summary>
///   色彩校准的纯决策。目标档位按设备记录的能力值决定，
///   不能用下限、上限或第三档兜底以"尽量开启"。
/// </summary>
internal static class ColorCalibrationSwitchPolicy
{
    internal const int MaxLevel = 4;

    /// <summary>解析后档位 ≤1 的设备视为单二态设备。</summary>
    internal static bool IsBinaryDevice(int? mqttLevel, int capabilityLevel, bool? srgbDisplay)
        => ResolveLevel(mqttLevel, capabilityLevel, srgbDisplay) <= 1;

    /// <summary>
    ///   MQTT 档位优先，其次能力值；都无效时按是否 sRGB 屏回退到 1 或 2。
    /// </summary>
    internal static int ResolveLevel(int? mqttLevel, int capabilityLevel, bool? srgbDisplay)
    {
        // Examples: mqtt 3 with capability 2 gives 3; mqtt null or 0 with capability 0 and srgb
        // null gives 2; capability 7 is clamped to 4.
        int level = mqttLevel is > 0 ? mqttLevel.Value : capabilityLevel;
        if (level <= 0) level = srgbDisplay == true ? 1 : 2;
        return Math.Clamp(level, 1, MaxLevel);
    }

    /// <summary>只有 Gen50 且见过校准模式的设备可读回刚写状态。</summary>
    internal static bool SupportsReadback(DgpuGenerationKind generation, bool calibrationModeSeen)
        => calibrationModeSeen && generation == DgpuGenerationKind.Gen50;

    /// <summary>
    ///   关闭请求只看开关状态；开启请求在非二态设备上还要求模式与目标一致。
    /// </summary>
    internal static bool StateMatches(
        bool expectedOn, bool actualOn, int actualMode, int targetMode, bool binaryDevice)
    {
        // A request to turn off ignores the mode completely.
        if (!expectedOn) return actualOn == expectedOn;
        if (!actualOn) return false;
        // A binary device has only one on state, so any reported mode counts as a match.
        return binaryDevice || actualMode == targetMode;
    }

    internal static ColorCalibrationDecision Decide(
        bool connectedAndSupported, bool expectedOn, bool hdrEnabled,
        bool currentOn, int currentMode, int targetMode, bool binaryDevice)
    {
        // Unavailable wins over HDR. HDR blocks only enable requests, so a disable request with
        // HDR on still reaches the match check.
        if (!connectedAndSupported) return ColorCalibrationDecision.Unavailable;
        if (expectedOn && hdrEnabled) return ColorCalibrationDecision.HdrBlocked;
        return StateMatches(expectedOn, currentOn, currentMode, targetMode, binaryDevice)
            ? ColorCalibrationDecision.AlreadyApplied
            : ColorCalibrationDecision.Proceed;
    }
}
