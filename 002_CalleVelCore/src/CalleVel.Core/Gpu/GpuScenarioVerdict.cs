namespace CalleVel.Gpu;

/// <summary>
/// 门卫的判决结果。调用方据此决定"放行 / 显示强制确认对话 / 直接拒绝 switch"：
/// <list type="bullet">
///   <item><description><b>Allowed</b>：<c>RefusalReason == ""</c>，且无需强制确认——调用方可以按需继续</description></item>
///   <item><description><b>Refused</b>：<c>RefusalReason != ""</c>——调用方必须放弃, <b>所有放行路径都不可用</b></description></item>
///   <item><description><b>NeedsForceConfirmation</b>：被占用且尚未强制确认，此时 <see cref="RefusalReason"/> 为空</description></item>
/// </list>
/// </summary>
/// <param name="RouteKind">显示路由分类。</param>
/// <param name="SnapshotUnavailable">任一必要快照不可用（路由或占用二者之一无法读取，都属于此列）。</param>
/// <param name="Occupied">占用判断是否为阳性。</param>
/// <param name="DgpuOwnsOnlyActiveDisplay">NVIDIA 是激活显示中唯一的适配器——"换卡即黑屏"的可能后果。</param>
/// <param name="ForceAllowed">被占用但已完成强制确认，允许切换（尽力而为，可能失败而回退）。</param>
/// <param name="NeedsForceConfirmation">被占用但未强制确认——此时调用方"绝不允许继续 switch"，必须展示强制对话。</param>
/// <param name="RefusalReason">拒绝原因（稳定键）；"" 表示未拒绝。</param>
internal readonly record struct GpuScenarioVerdict(
    DisplayRouteKind RouteKind,
    bool SnapshotUnavailable,
    bool Occupied,
    bool DgpuOwnsOnlyActiveDisplay,
    bool ForceAllowed,
    bool NeedsForceConfirmation,
    string RefusalReason)
{
    /// <summary>调用方只需读这一个布尔：true 表示必须放弃本次 switch。</summary>
    internal bool Refused => RefusalReason.Length > 0;
}
