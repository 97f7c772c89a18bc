using CalleVel;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 自定义功耗墙（custom_pl1/pl2/pl4，开机由 PowerWallRestore 写回）的“生效中”记录。
/// 分档限充机型切电池档位时 EC 换用固件功耗表，自定义功耗墙随之失效，清掉记录免得开机又写回。
/// </summary>
internal static class PlCustomService
{
    private static readonly string[] Keys = { "custom_pl1", "custom_pl2", "custom_pl4" };

    internal static void ClearActive()
    {
        // Flush and log happen only if a key was actually removed, so repeated calls cost nothing.
        bool had = false;
        foreach (var key in Keys)
        {
            if (!AppConfig.Exists(key)) continue;
            AppConfig.Remove(key);
            had = true;
        }
        if (!had) return;
        AppConfig.Flush();
        Logger.WriteLine("[power-wall] 电池档位切换 ⇒ 清除自定义功耗墙记录");
    }
}
