using CalleVel;
using CalleVel.Gpu;
using L_Welvolin.WpfP0.Resources;

namespace L_Welvolin.WpfP0;

/// <summary>
/// ACPI 核显省电的进入守卫：显示路由读不到或独显独占显示时拒绝（经 <see cref="GpuScenarioGuard"/>）；
/// 放行后把「已请求进入」记在 igpu_only_requested，直到退出。
/// </summary>
internal static class IgpuOnlyModeGuard
{
    private const string RequestedKey = "igpu_only_requested";

    internal static bool Requested => AppConfig.Is(RequestedKey);

    /// <summary>已请求进入，且独显确实已从总线断开（不在或被停用）。</summary>
    internal static bool HasActiveMode => Requested && GpuRouteProbe.ReadPresence() is DgpuPresence.Absent or DgpuPresence.Disabled;

    internal static bool TryRequestEnable(out string blockReason)
    {
        var verdict = GpuScenarioGuard.Evaluate(WmiDisplayRouteProbe.Probe(), occupancySnapshotAvailable: true,
            occupied: false, forceConfirmed: false, userOverrideDgpuOwnsDisplay: false);
        blockReason = verdict.RefusalReason switch
        {
            "" => "",
            "dgpu-owns-only-active-display" => WpfStrings.IgpuBlockOnlyDgpu,
            "display-route-unavailable" => WpfStrings.IgpuBlockRouteUnavailable,
            _ => WpfStrings.IgpuBlockSafetyFailed,
        };
        Logger.WriteLine($"[igpu-saving] 进入请求：路由={verdict.RouteKind} ⇒ {(verdict.Refused ? "拒绝 " + verdict.RefusalReason : "放行")}");
        if (verdict.Refused) return false;
        AppConfig.Set(RequestedKey, 1);
        AppConfig.Flush();
        return true;
    }

    internal static void MarkExited()
    {
        AppConfig.Remove(RequestedKey);
        AppConfig.Flush();
    }
}
