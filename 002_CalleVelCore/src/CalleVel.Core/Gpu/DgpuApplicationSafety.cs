namespace CalleVel.Gpu;

/// <summary>
/// 独显占用进程的"能不能替用户结束"判断。纯函数：不碰进程句柄。
/// 系统、桌面外壳与显卡驱动自身的进程结束后会黑屏 / 注销 / 掉驱动，永不列为可结束。
/// </summary>
internal static class DgpuApplicationSafety
{
    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost",
        "dwm", "explorer", "sihost", "fontdrvhost", "audiodg", "ctfmon", "ShellExperienceHost",
        "StartMenuExperienceHost", "SearchHost", "TextInputHost", "NVDisplay.Container", "nvcontainer",
    };

    /// <summary>同会话、信息完整、不是本进程也不是受保护进程。</summary>
    internal static bool IsSafeCandidate(DgpuApplication application, int currentProcessId, int currentSessionId)
        => application.ProcessId > 0
           && application.ProcessId != currentProcessId
           && application.SessionId > 0
           && application.SessionId == currentSessionId
           && application.StartedAtUtc is not null
           && !string.IsNullOrWhiteSpace(application.ProcessName)
           && !ProtectedNames.Contains(Path.GetFileNameWithoutExtension(application.ProcessName.Trim()));

    /// <summary>image path 是否位于 %SystemRoot%\System32 或 SysWOW64 下；路径读不到返回 null。</summary>
    internal static bool? IsUnderSystemRoot(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }

        string path = imagePath.Trim().Replace('/', '\\');
        string root = (Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows").TrimEnd('\\');
        return path.StartsWith(root + @"\System32\", StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(root + @"\SysWOW64\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>只留下可以交给用户确认结束的进程。</summary>
    internal static List<DgpuApplication> FilterClosable(IReadOnlyList<DgpuApplication> applications, int currentProcessId, int currentSessionId)
        => applications.Where(app => IsSafeCandidate(app, currentProcessId, currentSessionId)).ToList();
}
