using System.Collections.Generic;

namespace CalleVel.Gpu;

/// <summary>
/// 用户在只读清单上点击"结束进程"后的执行计划。
/// <para>
/// 进程的强制结束必须由调用方信任的代码绑定到它刚枚举到的那个对象，
/// 本类只描述"按确认时的快照逐个结束、哪些被跳过"，不自行执行。
/// </para>
/// </summary>
/// <param name="SafeToKill">通过检查（非本进程 + 安全候选 + image path 可读且不在 System32/SysWOW64 下）的进程，可以交给结束 API。</param>
/// <param name="Skipped">被跳过的进程；原因由 DgpuForceKillPlanBuilder.DescribeSkipReason 给出（稳定键）。</param>
/// <param name="RefusedReason">整体拒绝原因：未通过强制确认；为 null 表示并非整体拒绝。</param>
/// <param name="Confirmed">是否通过强制确认。僵尸/幽灵放弃计时本身不算确认，只有按住强制键的动作算确认。</param>
internal readonly record struct GpuForceKillPlan(
    IReadOnlyList<DgpuApplication> SafeToKill,
    IReadOnlyList<DgpuApplication> Skipped,
    string? RefusedReason,
    bool Confirmed)
{
    /// <summary>调用方只需读这一个字段：非 null 表示整体不得执行任何结束。</summary>
    internal bool Refused => RefusedReason != null;
}
