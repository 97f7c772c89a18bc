namespace CalleVel.Gpu;

/// <summary>状态单元（<see cref="RouteCell"/>）的证据标记。</summary>
public enum EvidenceMark
{
}
