using System.Diagnostics;
using System.Security.Principal;

namespace L_Welvolin.WpfP0.Services;

internal static class ProcessHelper
{
    internal static bool IsUserAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>厂商的 SmartDisplayControl 会接管屏幕刷新率 / 亮度；解锁、登录后把它结束。</summary>
    internal static void KillSmartDisplayControl()
    {
        foreach (var process in Process.GetProcessesByName("SmartDisplayControl"))
        {
            using (process)
            {
                try
                {
                    process.Kill();
                    Logger.WriteLine($"[power] 已结束 SmartDisplayControl（{process.Id}）");
                }
                catch (Exception ex)
                {
                    Logger.WriteLine($"[power] 结束 SmartDisplayControl 失败：{ex.Message}");
                }
            }
        }
    }
}
