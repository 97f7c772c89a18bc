/*
 * Decides whether a GPU mode switch may go ahead, using a display-route snapshot plus occupancy
 * flags from the caller. Evaluate classifies the route with ClassifyRoute and then applies
 * refusals in a fixed order: unavailable route, then dGPU-exclusive display without the override,
 * then an unreadable occupancy snapshot. After that, an occupied GPU either asks for force
 * confirmation or, once confirmed, is let through with ForceAllowed set. Every verdict carries the
 * route and flags so the caller can show why, and an empty RefusalReason means not refused.
 */
using System.Collections.Generic;

namespace CalleVel.Gpu;

/// <summary>
/// "无大状况 GPU 切换器"的门卫。
/// <para>
/// 设计原则：<b>不确定就不切</b>。它只判断一个问题——
/// "现在 switch 模式会不会导致用户被迫重启，或丢图"。任一必要快照读不到、或显卡占用判断
/// 不可用，一律拒绝；被占用时须先由用户在应用里完成强制确认才放行。
/// </para>
/// <para>
/// 调用契约：
/// <list type="number">
///   <item><description>调用方先采集两份快照（只读、可并发采集）：DisplayRouteSnapshot（显示路由）+ 显卡占用快照（复用 DgpuProcessGuard）。</description></item>
///   <item><description>调用本类得到判决 <see cref="GpuScenarioVerdict"/>。</description></item>
///   <item><description>Refused == true：立即放弃，提示原因，是所有放行路径都不可用。</description></item>
///   <item><description>Occupied == true 且 NeedsForceConfirmation == true：调用方展示强制对话，用户确认后调用方再调用下方的结束进程计划器。</description></item>
///   <item><description>放行后由调用方执行原有的 GpuModeSwitcher。</description></item>
/// </list>
/// </para>
/// <para>
/// 纯逻辑：不访问 WMI、不碰进程、不读文件。终止进程的安全边界见同目录的结束进程计划器。
/// </para>
/// </summary>
internal static class GpuScenarioGuard
{
    /// <summary>CurrentHorizontalResolution 下限：> 0 即视为该适配器正在驱动一块显示器。</summary>
    internal const int MinimumActiveWidth = 1;

    /// <summary>
    /// 判决（纯函数）。参数均可独立覆盖测试。
    /// </summary>
    /// <param name="display">只读显卡清单快照。</param>
    /// <param name="occupancySnapshotAvailable">显卡占用快照是否可读（false 即"不可用"，本身就是拒绝条件）。</param>
    /// <param name="occupied">占用判断是否为阳性（快照可读、值为阳性或未知均由调用方测出并传入）。</param>
    /// <param name="forceConfirmed">本会话是否已完成强制确认。</param>
    /// <param name="userOverrideDgpuOwnsDisplay">
    /// 高级覆盖开关，由调用方传入（本类不读配置）：true 时独显独占显示不再据此拒绝。
    /// </param>
    internal static GpuScenarioVerdict Evaluate(
        DisplayRouteSnapshot display,
        bool occupancySnapshotAvailable,
        bool occupied,
        bool forceConfirmed,
        bool userOverrideDgpuOwnsDisplay)
    {
        DisplayRouteKind route = ClassifyRoute(display);
        // This combines both sources, but only the step-2 return reads it; every later return sets
        // SnapshotUnavailable explicitly.
        bool snapshotUnavailable = !occupancySnapshotAvailable
            || route == DisplayRouteKind.Unavailable;

        // 1) 路由查询失败 → 拒绝
        if (route == DisplayRouteKind.Unavailable)
        {
            // Route failure takes precedence over everything else, so even a confirmed, unoccupied
            // request is refused here.
            return new GpuScenarioVerdict(
                route,
                SnapshotUnavailable: true,
                Occupied: occupied,
                DgpuOwnsOnlyActiveDisplay: false,
                ForceAllowed: false,
                NeedsForceConfirmation: false,
                RefusalReason: "display-route-unavailable");
        }

        bool dgpuOnly = route == DisplayRouteKind.DgpuExclusive;

        // 2) 独显独占且未开启覆盖 → 拒绝
        if (dgpuOnly && !userOverrideDgpuOwnsDisplay)
        {
            // The dGPU check comes before the occupancy check. With a DgpuExclusive route and an
            // unreadable occupancy snapshot, the reason is "dgpu-owns-only-active-display" and
            // SnapshotUnavailable is true.
            return new GpuScenarioVerdict(
                route,
                SnapshotUnavailable: snapshotUnavailable,
                Occupied: occupied,
                DgpuOwnsOnlyActiveDisplay: true,
                ForceAllowed: false,
                NeedsForceConfirmation: false,
                RefusalReason: "dgpu-owns-only-active-display");
        }

        // 3) 占用快照不可用 → 拒绝
        if (!occupancySnapshotAvailable)
        {
            return new GpuScenarioVerdict(
                route,
                SnapshotUnavailable: true,
                Occupied: occupied,
                DgpuOwnsOnlyActiveDisplay: dgpuOnly,
                ForceAllowed: false,
                NeedsForceConfirmation: false,
                RefusalReason: "occupancy-snapshot-unavailable");
        }

        // 4) 被占用
        if (occupied)
        {
            // 4a) 未确认 → 需要强制对话（调用方不得继续 switch）
            if (!forceConfirmed)
            {
                // RefusalReason is empty here, so Refused reads false. The caller must still act
                // on NeedsForceConfirmation and not switch.
                return new GpuScenarioVerdict(
                    route,
                    SnapshotUnavailable: false,
                    Occupied: true,
                    DgpuOwnsOnlyActiveDisplay: dgpuOnly,
                    ForceAllowed: false,
                    NeedsForceConfirmation: true,
                    RefusalReason: "");
            }

            // 4b) 已确认 → 放行（尽力而为）
            return new GpuScenarioVerdict(
                route,
                SnapshotUnavailable: false,
                Occupied: true,
                DgpuOwnsOnlyActiveDisplay: dgpuOnly,
                ForceAllowed: true,
                NeedsForceConfirmation: false,
                RefusalReason: "");
        }

        // 5) 未占用 → 放行
        return new GpuScenarioVerdict(
            route,
            SnapshotUnavailable: false,
            Occupied: false,
            DgpuOwnsOnlyActiveDisplay: dgpuOnly,
            ForceAllowed: false,
            NeedsForceConfirmation: false,
            RefusalReason: "");
    }

    /// <summary>
    /// 路由分类（纯函数）。
    /// </summary>
    internal static DisplayRouteKind ClassifyRoute(DisplayRouteSnapshot display)
    {
        IReadOnlyList<DisplayAdapterSnapshot>? adapters = display.Adapters;
        if (adapters == null)
        {
            return DisplayRouteKind.Unavailable;
        }

        bool hasActiveNvidia = false;
        bool hasActiveNonNvidia = false;

        for (int i = 0; i < adapters.Count; i++)
        {
            DisplayAdapterSnapshot adapter = adapters[i];
            // With MinimumActiveWidth at 1, both conditions reject the same adapters (width 0 or
            // less). If the constant is raised, the second condition becomes the one that filters.
            if (!adapter.HasActiveDisplay || adapter.CurrentHorizontalResolution < MinimumActiveWidth)
            {
                continue;
            }

            // The vendor split relies on IsNvidia matching the name or PNP ID; every other active
            // adapter counts as non-NVIDIA.
            if (adapter.IsNvidia)
            {
                hasActiveNvidia = true;
            }
            else
            {
                hasActiveNonNvidia = true;
            }
        }

        // Example: NVIDIA at 1920 plus another adapter at 2560 gives Hybrid, NVIDIA alone gives
        // DgpuExclusive, and all widths at 0 fall through to Unavailable.
        if (hasActiveNvidia && hasActiveNonNvidia)
        {
            return DisplayRouteKind.Hybrid;
        }
        if (hasActiveNvidia)
        {
            return DisplayRouteKind.DgpuExclusive;
        }
        if (hasActiveNonNvidia)
        {
            return DisplayRouteKind.IgpuOnly;
        }

        // 清单可读但没有任何适配器驱动着显示器——这是"字段不够判断"，不是"确认为零 GPU"，对口径上等同于不可判定
        return DisplayRouteKind.Unavailable;
    }
}
