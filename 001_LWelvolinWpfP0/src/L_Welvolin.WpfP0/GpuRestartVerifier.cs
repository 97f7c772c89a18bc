using CalleVel;
using CalleVel.Gpu;
using CalleVel.Hardware;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 需要重启生效的显卡模式切换：下发后记下目标档与当次开机身份；重启后读回实际模式给出裁决，
/// 漏发时重新下发一次（再漏发就判未生效）。裁决同时交给 <see cref="IgpuOnlyAttempt"/> 记账。
/// </summary>
internal static class GpuRestartVerifier
{
    private const string TargetKey = "gpu_restart_target";
    private const string BootKey = "gpu_restart_boot";
    private const string ResentKey = "gpu_restart_resent";

    /// <summary>界面接管裁决提示；未接管时弹通知。</summary>
    internal static Action<GpuRestartVerdict, string>? NotifyOverride { get; set; }

    private static string CurrentBoot => CpuCoAutoApplyGuard.BootIdentity(DateTime.UtcNow, Environment.TickCount64);

    /// <summary>已记下、尚未裁决的目标档；没有为 -1。</summary>
    internal static int PendingTargetSinceMark => AppConfig.Get(TargetKey, -1);

    /// <summary>本次开机记下（还没重启过）的目标档；没有为 -1。</summary>
    internal static int PendingTarget => HasPendingThisBoot() ? PendingTargetSinceMark : -1;

    internal static bool HasPendingSinceMark() => PendingTargetSinceMark >= 0;

    internal static bool HasPendingThisBoot() => HasPendingSinceMark() && AppConfig.GetString(BootKey) == CurrentBoot;

    internal static void MarkPending(int targetMode) => Mark(targetMode, resent: false);

    internal static void Clear()
    {
        foreach (var key in new[] { TargetKey, BootKey, ResentKey }) AppConfig.Remove(key);
    }

    /// <summary>开机后校验上一次开机记下的切换；本次开机记下的（还没重启）或读不到模式时不裁决（Unknown）。</summary>
    internal static async Task<GpuRestartVerdict> RunAfterBootAsync(TimeSpan delay)
    {
        if (!HasPendingSinceMark() || HasPendingThisBoot()) return GpuRestartVerdict.Unknown;
        await Task.Delay(delay).ConfigureAwait(false);
        int target = PendingTargetSinceMark;
        int actual = ReadGpuMode();
        if (target < 0 || actual < 0)
        {
            Logger.WriteLine($"[gpu-restart] 目标 {target} · 读不到当前显卡模式 ⇒ 暂不裁决");
            return GpuRestartVerdict.Unknown;
        }
        var verdict = actual == target ? GpuRestartVerdict.Applied
            : !AppConfig.Is(ResentKey) && WpfBackend.Service is { } service && await service.RequestGpuModeRestartAsync(target).ConfigureAwait(false)
                ? GpuRestartVerdict.Resent
                : GpuRestartVerdict.NotApplied;
        IgpuOnlyAttempt.RecordBootVerdict(target, verdict);
        if (verdict == GpuRestartVerdict.Resent) Mark(target, resent: true);
        else Clear();
        AppConfig.Flush();
        string name = target switch { 0 => "核显", 1 => "混合", 2 => "独显直连", _ => target.ToString() };
        string text = verdict switch
        {
            GpuRestartVerdict.Applied => $"显卡模式已切换为{name}",
            GpuRestartVerdict.Resent => $"显卡模式未切换为{name}，已重新下发，请再重启一次",
            _ => $"重启后显卡模式仍是 {actual}，未切换为{name}",
        };
        Logger.WriteLine($"[gpu-restart] 目标 {target} · 实际 {actual} ⇒ {verdict}");
        if (NotifyOverride is { } notify) notify(verdict, text);
        else ToastService.Show(text, verdict != GpuRestartVerdict.Applied);
        return verdict;
    }

    private static void Mark(int target, bool resent)
    {
        AppConfig.Set(TargetKey, target);
        AppConfig.Set(BootKey, CurrentBoot);
        AppConfig.Set(ResentKey, resent ? 1 : 0);
        if (target == 0) IgpuOnlyAttempt.MarkAttempt();
    }

    /// <summary>当前显卡模式：GCU 上报优先，否则解 UEFI 显示模式变量。</summary>
    private static int ReadGpuMode()
    {
        var hw = WpfBackend.HwOrProgram;
        if (hw?.GpuMode is >= 0 and var reported) return reported;
        bool amd = hw?.IsAmdPlatformForLimits == true || CpuVendor.IsAmd;
        return UefiGpuMux.TryRead(out int raw, out _, out _) && GpuRouteInference.DecodeOemDisplayMode((byte)raw, amd) is { } route
            ? GpuRouteInference.ToGpuMode(route)
            : -1;
    }
}
