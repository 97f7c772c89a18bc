using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using CalleVel.Gpu;

namespace L_Welvolin.WpfP0;

/// <summary>强制核显省电前结束独显占用进程：经 UAC 提权的 taskkill 按 pid 一次结束（本进程权限结束不了的也能结束）。</summary>
internal static class ElevatedProcessKiller
{
    private const int ErrorCancelled = 1223;

    internal static async Task<(bool Terminated, string Result)> KillWithElevationAsync(IReadOnlyList<DgpuApplication> applications)
    {
        if (applications.Count == 0) return (true, "没有需要结束的进程");
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                "/F " + string.Join(" ", applications.Select(a => "/PID " + a.ProcessId)))
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            })!;
            await process.WaitForExitAsync().ConfigureAwait(false);
            string names = string.Join(",", applications.Select(a => $"{a.ProcessName}({a.ProcessId})"));
            Logger.WriteLine($"[igpu] 提权结束 {names} ⇒ taskkill 退出码 {process.ExitCode}");
            return (process.ExitCode == 0, $"taskkill 退出码 {process.ExitCode}");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return (false, "已取消提权");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
