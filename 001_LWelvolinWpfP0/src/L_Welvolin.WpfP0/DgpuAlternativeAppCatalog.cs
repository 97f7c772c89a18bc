using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 独显被占用时可以接手工作的软件（浏览器 / 播放器，默认走核显）；是否装了以 App Paths 登记且文件存在为准。
/// </summary>
internal static class DgpuAlternativeAppCatalog
{
    internal static readonly (string Name, string Exe)[] Catalog =
    [
        ("Microsoft Edge", "msedge.exe"),
        ("Firefox", "firefox.exe"),
        ("PotPlayer", "PotPlayerMini64.exe"),
        ("VLC", "vlc.exe"),
    ];

    internal static IReadOnlyList<string> LoadInstalledNames() => Installed().Select(a => a.Name).ToList();

    internal static void TryLaunchAll()
    {
        foreach (var (name, path) in Installed())
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                Logger.WriteLine($"[igpu-saving] 已打开替代软件 {name}");
            }
            catch (Exception ex)
            {
                Logger.WriteLine($"[igpu-saving] 打开替代软件 {name} 失败：{ex.Message}");
            }
        }
    }

    private static IEnumerable<(string Name, string Path)> Installed()
    {
        foreach (var (name, exe) in Catalog)
        {
            if (Locate(exe) is { } path) yield return (name, path);
        }
    }

    /// <summary>HKLM / HKCU 的 App Paths 登记的程序路径；没登记或文件不在返回 null。</summary>
    private static string? Locate(string exe)
    {
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                if (key?.GetValue(null) is string value && value.Trim('"') is var path && File.Exists(path)) return path;
            }
            catch
            {
                // 注册表读不到按没装处理
            }
        }
        return null;
    }
}
