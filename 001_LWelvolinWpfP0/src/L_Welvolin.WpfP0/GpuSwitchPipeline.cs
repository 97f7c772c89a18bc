using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using CalleVel;
using CalleVel.Gpu;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

/// <summary>核显省电的切换通道：ACPI 核显直连（本机停用 / 启用独显），或传统 MUX（独显冷重启后由固件按 GCU 的核显省电档断开）。</summary>
internal enum GpuSwitchTransport
{
    AcpiIgpu,
    LegacyEcMux,
}

/// <summary>一次切换的计划：是否先结束独显程序、走哪个通道、结束了哪些程序（Targets）、哪些系统 / 驱动占用，以及切换后要重开的程序。</summary>
internal sealed class GpuSwitchPlan(
    bool closeAll,
    GpuSwitchTransport transport,
    IReadOnlyList<DgpuApplication>? targets = null,
    IReadOnlyList<string>? drivers = null,
    IReadOnlyList<(string FileName, string ExecutablePath)>? closedApplications = null)
{
    internal bool CloseAll { get; } = closeAll;
    internal GpuSwitchTransport Transport { get; } = transport;
    internal IReadOnlyList<DgpuApplication> Targets { get; } = targets ?? [];
    internal IReadOnlyList<string> Drivers { get; } = drivers ?? [];
    internal IReadOnlyList<(string FileName, string ExecutablePath)> ClosedApplications { get; } = closedApplications ?? [];

    /// <summary>为切换结束过程序：切换后把它们重新打开。</summary>
    internal bool RestartApplications => CloseAll && ClosedApplications.Count > 0;
}

/// <summary>
/// 冷切换事务：确认计划里结束的程序都已退出 → 按通道切换 → 重开切换前结束的程序。
/// 有程序没退出时不切换，把它列为阻断。
/// </summary>
internal static class GpuSwitchPipeline
{
    internal static (bool Ok, int Restarted, IReadOnlyList<string> Blockers) RunColdTransaction(GpuSwitchPlan plan)
    {
        var blockers = plan.Targets.Where(IsRunning).Select(a => $"{a.ProcessName}({a.ProcessId})").ToList();
        string detail = "独显程序仍在运行";
        bool ok = blockers.Count == 0
            && (plan.Transport == GpuSwitchTransport.AcpiIgpu ? SwitchAcpi(plan, out detail) : CycleDgpu(out detail));
        if (!ok && blockers.Count == 0) blockers.Add(detail);
        int restarted = plan.RestartApplications ? plan.ClosedApplications.Count(Relaunch) : 0;
        Logger.WriteLine($"[gpu-switch] {plan.Transport}：结束 {plan.Targets.Count} 个 · 系统/驱动占用 {plan.Drivers.Count} ⇒ "
            + $"{(ok ? "完成" : "未完成")}（{detail}）· 重开 {restarted} 个");
        return (ok, restarted, blockers);
    }

    /// <summary>ACPI：按进入请求（自动档另看电源与外接屏）停用或启用独显，并记下本机核显直连状态。</summary>
    private static bool SwitchAcpi(GpuSwitchPlan plan, out string detail)
    {
        bool enter = IgpuOnlyModeGuard.Requested
            && (AppConfig.Get("acpi_igpu_auto", 0) == 0
                || SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Online && Screen.AllScreens.Length <= 1);
        bool ok = enter ? WelvolinHardwareInterop.SafeEnterIgpuOnlyMode(out detail) : WelvolinHardwareInterop.SafeLeaveIgpuOnlyMode(out detail);
        if (!ok) return false;
        WpfBackend.SetAcpiIgpuOnlyState(enter);
        if (!enter) WpfBackend.IgpuClearForcedSilence();
        else if (plan.Targets.Count > 0) WpfBackend.IgpuMarkForcedSilence();
        return true;
    }

    /// <summary>传统 MUX：独显停用再启用（释放驱动占用）；停用成功即算完成（启用后固件可能已按省电档把独显断开）。随后请 GCU 回报核显省电状态。</summary>
    private static bool CycleDgpu(out string detail)
    {
        bool off = WelvolinHardwareInterop.SafeEnterIgpuOnlyMode(out string offDetail);
        WelvolinHardwareInterop.SafeLeaveIgpuOnlyMode(out string onDetail);
        detail = $"停用：{offDetail} · 启用：{onDetail}";
        _ = WpfBackend.Service?.RecheckIgpuOnlySaveModeAsync();
        return off;
    }

    private static bool IsRunning(DgpuApplication application)
    {
        try
        {
            using var process = Process.GetProcessById(application.ProcessId);
            return !process.HasExited && (application.StartedAtUtc is not { } started || process.StartTime.ToUniversalTime() == started);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch
        {
            return true;
        }
    }

    private static bool Relaunch((string FileName, string ExecutablePath) application)
    {
        try
        {
            if (!File.Exists(application.ExecutablePath)) return false;
            Process.Start(new ProcessStartInfo(application.ExecutablePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(application.ExecutablePath) ?? "",
            });
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[gpu-switch] 重开 {application.FileName} 失败：{ex.Message}");
            return false;
        }
    }
}
