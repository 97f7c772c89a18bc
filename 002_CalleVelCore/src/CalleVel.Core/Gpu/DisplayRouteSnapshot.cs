using System.Collections.Generic;

namespace CalleVel.Gpu;

/// <summary>一次只读采集得到的全部显卡适配器（NVIDIA dGPU + 所有非 NVIDIA 的 iGPU）。</summary>
internal readonly record struct DisplayRouteSnapshot(
    IReadOnlyList<DisplayAdapterSnapshot>? Adapters)
{
    /// <summary>查询失败（Adapters 为 null）时的标记：不得据此继续，交给调用方放弃。</summary>
    internal static DisplayRouteSnapshot Unavailable => new(null);
}
