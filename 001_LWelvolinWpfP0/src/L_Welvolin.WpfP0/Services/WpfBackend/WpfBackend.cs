using CalleVel;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;
using CalleVel.Mode;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 界面对硬件的门面：持有已连接的后端（<see cref="Hw"/> / <see cref="Service"/>），
/// 并承接 App 启动/退出时的后台工作。各分部文件按硬件通道分组。
/// </summary>
internal static partial class WpfBackend
{
    /// <summary>
    /// 60 s repeat window and a 1 MiB (1,048,576-byte) log cap.
    /// </summary>
    private const int CrashRepeatWindowSeconds = 60;
    private const long CrashFileMaxBytes = 1024 * 1024;
    /// <summary>
    /// WM_POWERBROADCAST and its PBT_APMRESUMESUSPEND / PBT_APMRESUMAUTOMATIC event codes.
    /// </summary>
    private const int WmPowerBroadcast = 0x0218;
    private const long PbtApmResumeSuspend = 0x0007;
    private const long PbtApmResumeAutomatic = 0x0012;

    /// <summary>当前连接的后端；未连接为 null。</summary>
    internal static WelvolinHw? Hw { get; private set; }

    internal static WelvolinService? Service { get; private set; }

    /// <summary>已挂载的后端，未挂载时退回进程级 <see cref="CalleVel.Program.hw"/>。</summary>
    internal static WelvolinHw? HwOrProgram => Hw ?? CalleVel.Program.hw;

    internal static string ReleaseVersion => CalleVel.Program.ReleaseVersion;

    internal static bool UiAuditMode => CalleVel.Program.UiAuditMode;

    internal static void Attach(WelvolinHw? hw, WelvolinService? service)
    {
        // Program.hw is set too, so HwOrProgram and code reading Program.hw see the same backend.
        // Attaching null clears both.
        Hw = hw;
        Service = service;
        CalleVel.Program.hw = hw;
        Logger.WriteLineIfChanged("backend-attach", "[backend] 挂载后端：hw=" + (hw == null ? "无" : hw.ActiveBackend.ToString()) + " · GCU 服务=" + (service != null ? "有" : "无"));
    }

    /// <summary>EC-only 启动用的离线后端：不连 GCU，只走本地通道；带上本机机型身份（路由已采集的优先）。</summary>
    internal static WelvolinHw CreateOfflineHw() => new() { Identity = Machine };

    internal static void AttachOfflineHw(WelvolinHw hw)
    {
        Attach(hw, null);
        Logger.WriteError("[gcu-ec] 离线后端已挂载（EC-only）");
    }

    internal static void HookHwStateChanged(Action<string> lightingChanged, Action<int> modeChanged)
    {
        // Hooks whichever backend is current at call time. The caller must keep that instance to
        // unhook it later.
        if (HwOrProgram is not { } hw) return;
        hw.LightingStateChanged += lightingChanged;
        hw.ModeChanged += modeChanged;
    }

    internal static void UnhookHwStateChanged(WelvolinHw? hw, Action<string> lightingChanged, Action<int> modeChanged)
    {
        if (hw == null) return;
        hw.LightingStateChanged -= lightingChanged;
        hw.ModeChanged -= modeChanged;
    }

    /// <summary>性能模式服务未建时按当前后端补建；返回服务是否可用。</summary>
    internal static bool EnsurePerfModeService()
    {
        // Create may leave Instance null, so availability is rechecked instead of assumed.
        if (PerfModeService.Instance == null) PerfModeService.Create(Service, HwOrProgram);
        return PerfModeService.Instance != null;
    }

    internal static string? PerfBootIntentModeId => PerfModeStore.Intent;

    /// <summary>
    /// Ids match case-insensitively. Null when no mode has the id.
    /// </summary>
    internal static PerfModeDefinition? PerfFindMode(string modeId) =>
        PerfModeStore.Load().FirstOrDefault(m => string.Equals(m.Id, modeId, StringComparison.OrdinalIgnoreCase));

    internal static int ModeResultOk => (int)WelvolinService.ModeSwitchResult.Success;
    internal static int ModeResultFailed => (int)WelvolinService.ModeSwitchResult.Failed;
    internal static int ModeResultSuperseded => (int)WelvolinService.ModeSwitchResult.Superseded;

    internal static async Task<bool> TriggerWelcomeAsync(string reason)
    {
        if (Service is not { } service) return false;
        // Resumes on the captured context, so callers continue on the UI thread.
        await service.TriggerWelcomeAsync(reason).ConfigureAwait(true);
        return true;
    }

    // ---- 崩溃记录规则 ----

    /// <summary>堆栈的第一帧（首个 "at ..." 行）。</summary>
    internal static string CrashFirstFrame(string? stackTrace) =>
        stackTrace?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("at ", StringComparison.Ordinal)) ?? "";

    /// <summary>
    /// The signature is the dedup key for CrashShouldWriteFull. An empty first frame still yields a
    /// usable key.
    /// </summary>
    internal static string CrashSignature(string source, string exceptionType, string firstFrame) =>
        source + "|" + exceptionType + "|" + firstFrame;

    /// <summary>同一签名在窗口期内再出现只计数，不写完整记录。</summary>
    internal static bool CrashShouldWriteFull(DateTime now, DateTime lastSeen) =>
        lastSeen == default || (now - lastSeen).TotalSeconds >= CrashRepeatWindowSeconds;

    /// <summary>
    /// Rotates once the file reaches the cap, not only when it exceeds it.
    /// </summary>
    internal static bool CrashShouldRotate(long length) => length >= CrashFileMaxBytes;

    // ---- 睡眠唤醒 ----

    internal static bool IsResumeMessage(int msg, long wParam) =>
        msg == WmPowerBroadcast && (wParam == PbtApmResumeSuspend || wParam == PbtApmResumeAutomatic);

    /// <summary>唤醒恢复去抖：距上次处理不足 minGapMs 的唤醒消息不再处理。</summary>
    internal static bool ShouldHandleResume(long now, long lastHandled, int minGapMs) => now - lastHandled >= minGapMs;

    // ---- 启动 / 退出 ----

    /// <summary>后台自愈 UWACPIDriver（\\.\ACPIDriver）。</summary>
    internal static void EnsureAcpiDriverInBackground()
    {
        bool ok = AcpiDriverInstaller.EnsureInstalled(false, out string detail);
        Logger.WriteLine($"[acpi-drv] 自愈 ⇒ {(ok ? "可用" : "不可用")} · {detail}");
    }

    internal static bool WarmupCameraProbe() => CameraPnpControl.ProbeHasCamera();

    internal static bool HasCamera => CameraPnpControl.HasCamera;

    /// <summary>把本地通道的真实探测接到功能门：后端声明 Unknown 时以本地证据为准。</summary>
    internal static void AttachLocalChannelEvidence()
    {
        // Returns null for features without a local probe, leaving the backend's Unknown in place.
        FeatureGate.LocalChannelEvidenceProvider = feature => feature switch
        {
            FeatureId.Lightbar => GcuEcExperimental.LocalLightbar,
            FeatureId.LogoLight => GcuEcExperimental.LocalLogoLight,
            FeatureId.HingeLight => GcuEcExperimental.LocalHingeLight,
            FeatureId.KeyboardLight => GcuEcKeyboard.Active,
            FeatureId.LocalDimming => AcpiDisplaySwitch.LocalDimmingSupportCached,
            FeatureId.LcdOverdrive => AcpiDisplaySwitch.LcdOverdriveSupportCached,
            _ => null,
        };
    }

    internal static void LogMachineProbeOnce() => MachineProbeReadOnly.LogOnce();

    internal static void StopWujieFanActive(string reason) => WujieFanEcController.StopActive(reason);

    /// <summary>宝龙达：退出或离开自定义档时，把两路风扇的最大目标值恢复为本机真实满速（撤销软件曲线的限速）。</summary>
    internal static void RestoreObtazaFanOnExit()
    {
        // Only Obtaza machines with a WMI channel. Both fans are attempted independently.
        if (HwOrProgram is not { UsesObtaza: true, ObtazaWmi: { } wmi } hw) return;
        // Values are in hundreds of RPM. The log multiplies by 100, so a value of 52 logs as 5200
        // RPM.
        byte max = (byte)(hw.IsObtaza30Series ? ObtazaProfile.FanTrueMaxUnits30Series : ObtazaProfile.FanTrueMaxUnits40Series);
        bool large = wmi.TrySetMaxFanSpeed(ObtazaProfile.FanTypeLarge, max);
        bool small = wmi.TrySetMaxFanSpeed(ObtazaProfile.FanTypeSmall, max);
        Logger.WriteLine($"[obtaza-fan] 风扇最大目标恢复 {max * 100} RPM：大风扇={large} 小风扇={small}");
    }
}
