using System.Net;
using System.Net.Sockets;
using CalleVel;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

/// <summary>GCU 服务状态、EC 直控模式标记与 GCU-EC 实验通道。</summary>
internal static partial class WpfBackend
{
    private const int GcuControlPort = 13688;
    private const int GcuPortProbeTimeoutMs = 500;
    private const int GcuWarmupSeconds = 120;

    /// <summary>
    /// volatile so that a mark set on one thread is seen by readers on others.
    /// </summary>
    private static volatile bool _ecMarked;

    // ---- EC 直控模式 ----

    /// <summary>EC 直控模式：配置/自动进入的 EC 模式，或本次运行已启动 EC-only 后台。</summary>
    internal static bool EcModeActive => _ecMarked || GcuEcExperimental.Enabled;

    /// <summary>标记本次运行由 EC 栈接管（EC-only 首页或 EC 模式启动）。</summary>
    internal static void EcMarkActive()
    {
        // Only the first mark logs; later calls are no-ops.
        if (_ecMarked) return;
        _ecMarked = true;
        Logger.WriteError("[gcu-ec] EC 栈已标记为活跃（来源=" + EcModeReason + "）");
    }

    /// <summary>
    /// Order matters: direct mode outranks configured EC mode, which outranks the runtime EC-only
    /// mark.
    /// </summary>
    internal static string EcModeReason =>
        GcuEcExperimental.DirectMode ? "直接 EC 模式（gcu_ec_direct / LM_GCU_EC_DIRECT）"
        : GcuEcMode.IsEcMode ? "EC 模式（GCU 缺失或用户选择）"
        : _ecMarked ? "GCU 不可用，EC-only 接管"
        : "未进入 EC 模式";

    /// <summary>EC-only 下的路由声明（只读）。</summary>
    internal static string EcRouteDeclaration() =>
        BackendRouter.DescribeDecision(BackendRouter.LastDecision ?? BackendRouter.Decide(Machine));

    // ---- GCU 服务与载荷 ----

    internal static bool IsGcuServiceInstalled => WelvolinHw.IsGcuServiceInstalled;

    internal static bool GcuPayloadMissing => !Machine.GcuPayloadPresent;

    internal static string GcuPayloadDetail =>
        "GCU 服务=" + (Machine.GcuServiceInstalled ? "已安装" : "未安装")
        + (Machine.GcuPayloadSource.Length > 0 ? " · " + Machine.GcuPayloadSource : "");

    /// <summary>本机 GCU 控制端口（MQTT 13688）能否连上。</summary>
    internal static bool GcuControlPortReachable
    {
        get
        {
            try
            {
                using var client = new TcpClient();
                // Wait bounds the probe to 500 ms; a connect still pending counts as unreachable,
                // and connect exceptions also give false.
                return client.ConnectAsync(IPAddress.Loopback, GcuControlPort).Wait(GcuPortProbeTimeoutMs) && client.Connected;
            }
            catch { return false; }
        }
    }

    internal static string GcuVariant => Machine.GcuVariant;

    internal static bool IsGcu30Variant => Machine.GcuVariantFamily == "30";

    internal static bool GcuConnectedNow => MachineGcuConnected;

    /// <summary>进程启动即预热 GCU：预读身份；控制端口未就绪时开预热窗口（期间不把 GCU 未就绪当故障）。</summary>
    internal static void BeginGcuWarmupOnStartup()
    {
        // Nothing to warm in EC mode or without the GCU service installed.
        if (GcuEcMode.IsEcMode || !WelvolinHw.IsGcuServiceInstalled) return;
        // Runs off the caller's thread because the port probe can block for up to 500 ms.
        _ = Task.Run(() =>
        {
            try
            {
                GcuIdentity.Prewarm();
                // For the next 120 s, a GCU that is not ready yet is not reported as a fault.
                if (!GcuControlPortReachable) GcuWarmup.Begin("进程启动：GCU 控制端口 " + GcuControlPort + " 未就绪", GcuWarmupSeconds);
            }
            catch (Exception ex) { Logger.WriteLine("[gcu-warmup] 预热失败：" + ex.Message); }
        });
    }

    internal static bool GcuWarmupActive => GcuWarmup.IsActive;

    internal static string GcuWarmupReason => GcuWarmup.Reason;

    // ---- GCU-EC 实验通道（GcuEcExperimental）----

    internal static bool GcuActive => GcuEcExperimental.Enabled;

    internal static bool GcuDirectMode => GcuEcExperimental.DirectMode;

    internal static void GcuLogCurrentState(string reason) => GcuEcExperimental.LogCurrentState(reason);

    internal static bool GcuSelfWroteRecently(int ms) => GcuEcExperimental.SelfWroteRecently(ms);

    internal static bool GcuServiceProcessRunning() => GcuEcExperimental.GcuServiceProcessRunning();

    internal static bool GcuTryApplyMode(int visualMode, out string detail) => GcuEcExperimental.TryApplyMode(visualMode, out detail);

    internal static bool GcuTryEnableHotkeyNotify() => GcuEcExperimental.TryEnableHotkeyNotify();

    internal static bool GcuTryReadVisualMode(out int visualMode) => GcuEcExperimental.TryReadVisualMode(out visualMode);

    internal static bool GcuTrySetSilentTurbo(bool silent, out string detail) => GcuEcExperimental.TrySetSilentTurbo(silent, out detail);

    internal static bool TrySetCustomModeGate() => GcuEcExperimental.TrySetCustomModeGate();
}
