/*
 * Records which backend actually drives the machine and which backend the routing decision
 * declared. When the router's last decision carries an identity, the actual backend is decided
 * again from that identity and the current reachability, and the result is logged. Otherwise a
 * fixed priority over hardware flags chooses it. The declared backend maps just three router kinds
 * and otherwise falls back to None.
 */
using System.Runtime.CompilerServices;
namespace CalleVel.Hardware.Architecture;

internal sealed record MachineFacts(MachineIdentity? Identity, BackendKind Backend, BackendKind DeclaredBackend)
{
    internal static MachineFacts From(WelvolinHw hw)
    {
        // The routing path runs only when the last decision exists and has a non-null Identity;
        // every other case uses the flag priority.
        var route = BackendRouter.LastDecision;
        var identity = route?.Identity;
        BackendKind actual;
        if (identity != null)
        {
            // Decide is called again with availability taken from hw, so the actual backend
            // follows current reachability rather than the stored decision's backend.
            var availability = BackendRouter.RouteAvailability.From(hw);
            var decision = BackendRouter.Decide(identity, availability);
            actual = ToBackendKind(decision.Backend);
            Logger.WriteLineIfChanged("route-actual", "[强化机型分流] 实际后端=" + decision.Backend + " | rule=#" + decision.RuleIndex + " " + decision.Rule + " | 可用性：GCU=" + Bool(availability.GcuReachable) + " NUC=" + Bool(availability.NucLocalReady) + " 星耀=" + Bool(availability.XingyaoLocalReady) + " EC直连=" + Bool(availability.EcLocalAvailable));
        }
        else
        {
            actual = ResolveActualBackend(hw);
        }
        return new MachineFacts(identity, actual, ResolveDeclaredBackend(route));
    }

    internal static string Bool(bool value) => value ? "是" : "否";

    /// <summary>
    /// Router kinds with no matching case map to None.
    /// </summary>
    internal static BackendKind ToBackendKind(WelvolinBackendKind kind) => kind switch
    {
        WelvolinBackendKind.Gcu => BackendKind.TongfangGcu,
        WelvolinBackendKind.Obtaza => BackendKind.ObtazaWmi,
        WelvolinBackendKind.LegacyMifs => BackendKind.TongfangMifs,
        WelvolinBackendKind.NucUmiLocal => BackendKind.NucUmiLocal,
        WelvolinBackendKind.XingyaoPmc => BackendKind.XingyaoPmc,
        WelvolinBackendKind.TongfangEc => BackendKind.TongfangEc,
        _ => BackendKind.None
    };

    static BackendKind ResolveActualBackend(WelvolinHw hw)
    {
        // A null hw gives None without reading any flags.
        if (hw == null) return BackendKind.None;
        return ResolveActualBackend(hw.IsGcuConnected, hw.UsesObtaza, hw.NucLocalReady, hw.XingyaoLocalReady, GcuEcMode.IsEcMode, hw.UsesLegacyMifs);
    }

    /// <summary>
    /// The first true flag in this order wins: for example, gcu and obtaza both true gives
    /// TongfangGcu, and all six false gives None.
    /// </summary>
    internal static BackendKind ResolveActualBackend(bool gcu, bool obtaza, bool nuc, bool xingyao, bool ecMode, bool mifs)
    {
        if (gcu) return BackendKind.TongfangGcu;
        if (obtaza) return BackendKind.ObtazaWmi;
        if (nuc) return BackendKind.NucUmiLocal;
        if (xingyao) return BackendKind.XingyaoPmc;
        if (ecMode) return BackendKind.TongfangEc;
        if (mifs) return BackendKind.TongfangMifs;
        return BackendKind.None;
    }

    /// <summary>
    /// Only Obtaza, LegacyMifs and Gcu have a declared counterpart, so kinds such as NucUmiLocal
    /// map to None here even though ToBackendKind maps them.
    /// </summary>
    static BackendKind ResolveDeclaredBackend(BackendRouteDecision? decision)
        => decision == null ? BackendKind.None : decision.Backend switch
        {
            WelvolinBackendKind.Obtaza => BackendKind.ObtazaWmi,
            WelvolinBackendKind.LegacyMifs => BackendKind.TongfangMifs,
            WelvolinBackendKind.Gcu => BackendKind.TongfangGcu,
            _ => BackendKind.None
        };
}
