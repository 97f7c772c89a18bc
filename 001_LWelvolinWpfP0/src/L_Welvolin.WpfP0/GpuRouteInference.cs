using CalleVel.Gpu;

namespace L_Welvolin.WpfP0;

/// <summary>
/// UEFI 显示模式变量（OemDisplayMode 等，见 UefiGpuMux）首字节 → 显示路由 → 界面显卡模式（0 核显 / 1 混合 / 2 独显直连）。
/// 冷切换写 NVRAM 时按同一张表反查编码。
/// </summary>
internal static class GpuRouteInference
{
    // 编码表未经实机逐台核对：Intel / AMD 平台暂用同一组值。
    internal static readonly OemDisplayModeEncoding Intel = new("Intel", Direct: 1, Hybrid: 0, Igpu: 2, Source: "推断，未经实机核对");
    internal static readonly OemDisplayModeEncoding Amd = new("AMD", Direct: 1, Hybrid: 0, Igpu: 2, Source: "推断，未经实机核对");

    /// <summary>不在编码表里的值返回 null。</summary>
    internal static DisplayRouteKind? DecodeOemDisplayMode(byte value, bool isAmd)
    {
        var encoding = isAmd ? Amd : Intel;
        return value == encoding.Direct ? DisplayRouteKind.DgpuExclusive
            : value == encoding.Hybrid ? DisplayRouteKind.Hybrid
            : value == encoding.Igpu ? DisplayRouteKind.IgpuOnly
            : null;
    }

    internal static int ToGpuMode(DisplayRouteKind route) => route switch
    {
        DisplayRouteKind.IgpuOnly => 0,
        DisplayRouteKind.Hybrid => 1,
        DisplayRouteKind.DgpuExclusive => 2,
        _ => -1,
    };
}
