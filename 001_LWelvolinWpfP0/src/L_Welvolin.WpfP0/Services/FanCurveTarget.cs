global using FanCurve = CalleVel.Hardware.FanCurve;
global using FanCurveDefaultView = CalleVel.Hardware.FanCurve.FanCurveDefaults;
using CalleVel.Hardware;
using CalleVel.Hardware.FanCurve;

namespace L_Welvolin.WpfP0.Services;

/// <summary>风扇曲线窗口与读/存/恢复服务的共同目标：当前后端 hw 及其曲线后端。</summary>
internal static class FanCurveTarget
{
    internal static WelvolinHw? Hw => WpfBackend.HwOrProgram;

    internal static FanCurveBackendKind Kind => FanCurveBackendFactory.Resolve(Hw);

    /// <summary>
    /// This is a cast by numeric value, so FanCurveMold must keep the same underlying values as
    /// FanCurveBackendKind.
    /// </summary>
    internal static FanCurveMold Mold => (FanCurveMold)Kind;

    internal static bool Available => Kind != FanCurveBackendKind.None;

    internal static bool IsGcuConnected => Hw?.IsGcuConnected == true;

    internal static bool IsWujieSmuApu => Hw?.WujieSmuApu == true;

    /// <summary>旧判据：本地曲线后端一律可用；GCU 后端要固件上报风扇设置或曲线。</summary>
    internal static bool LegacyFanCurve => Kind is not (FanCurveBackendKind.None or FanCurveBackendKind.Gcu)
        || Hw is { } hw && (hw.Capabilities.FanSettings || hw.FanCurveSeen);
}
