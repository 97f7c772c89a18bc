using CalleVel.Hardware;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

/// <summary>星耀 14（P916F）性能档：经本地 WMAA（PMC2）读写，GCU 不参与；视觉档 0 平衡 / 1 狂暴 / 2 静音。</summary>
internal static class XingyaoPerformanceMode
{
    private const uint PmcPerfModeRead = 0x0200;

    /// <summary>已连上后端、不是 NUC/UMI，且板型是星耀 P916F。</summary>
    internal static bool IsApplicable(WelvolinHw? hw) => hw is { IsNucUmiFamily: false } && XingyaoPmc2.IsXingyaoPlatform();

    internal static bool TryReadVisualMode(out int visualMode, out string detail)
    {
        visualMode = -1;
        if (!WpfBackend.XingyaoPmc(PmcPerfModeRead, 0, out uint raw, out detail)) return false;
        if (raw > 2)
        {
            detail = "星耀性能档回读超出范围 · " + detail;
            return false;
        }
        visualMode = (int)raw;
        return true;
    }
}
