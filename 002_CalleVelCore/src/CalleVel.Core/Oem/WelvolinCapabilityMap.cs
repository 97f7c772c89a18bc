namespace CalleVel.Gpu;

/// <summary>
/// 单个状态单元：标记、详情与来源。
/// </summary>
public sealed record RouteCell(EvidenceMark Mark, string Detail, string Source);
