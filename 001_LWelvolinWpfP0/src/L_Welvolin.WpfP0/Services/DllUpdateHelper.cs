using System.IO;
using System.Diagnostics;
using CalleVel.Update;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 更新辅助模式（由 <see cref="UpdateInstaller.PrepareDllUpdater"/> 从暂存目录启动）：
/// --dll-update &lt;暂存目录&gt; &lt;安装目录&gt; &lt;主程序 pid&gt; —— 等主程序退出，把新文件覆盖进安装目录，再启动新版。
/// </summary>
internal static class DllUpdateHelper
{
    private const int WaitExitMs = 30_000;
    private const int CopyAttempts = 10;

    internal static bool TryHandle(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length < 4 || !string.Equals(args[0], UpdateInstaller.DllUpdateArgument, StringComparison.OrdinalIgnoreCase)) return false;
        string source = args[1], target = args[2];
        try
        {
            if (int.TryParse(args[3], out int pid)) WaitForExit(pid);
            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                CopyWithRetry(file, Path.Combine(target, Path.GetRelativePath(source, file)));
            Process.Start(new ProcessStartInfo(Path.Combine(target, "L-Welvolin.exe")) { UseShellExecute = true, WorkingDirectory = target });
            Logger.WriteLine($"[update] 免安装更新完成：{source} ⇒ {target}");
        }
        catch (Exception ex)
        {
            Logger.WriteError("[update] 免安装更新失败：" + ex.Message);
            exitCode = 1;
        }
        Logger.Flush();
        return true;
    }

    private static void WaitForExit(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.WaitForExit(WaitExitMs);
        }
        catch (ArgumentException)
        {
            // 已退出
        }
    }

    /// <summary>主程序刚退出时文件可能还被占用：每 0.5 秒重试，最多 10 次。</summary>
    private static void CopyWithRetry(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Copy(source, destination, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < CopyAttempts)
            {
                Thread.Sleep(500);
            }
        }
    }
}
