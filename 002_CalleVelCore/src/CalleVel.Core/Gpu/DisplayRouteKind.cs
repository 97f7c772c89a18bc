namespace CalleVel.Gpu;

/// <summary>当前活动显示由哪块显卡驱动。</summary>
public enum DisplayRouteKind
{
    /// <summary>清单读不到或不足以判断。</summary>
    Unavailable,
    IgpuOnly,
    Hybrid,
    DgpuExclusive,
}
