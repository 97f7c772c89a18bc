using System.Windows.Forms;

namespace CalleVel.Display;

/// <summary>
/// 本机动态刷新率（无 GCU 时的 Win32 路径）：开关记在 screen_auto；开着时插电用内屏最高刷新率、用电池降到 <see cref="MIN_RATE"/>。
/// </summary>
internal static class ScreenControl
{
    /// <summary>电池档刷新率，也是刷新率档位的下限。</summary>
    internal const int MIN_RATE = 60;

    internal static void SetAutoRefresh(int on)
    {
        AppConfig.Set("screen_auto", on);
        AppConfig.Flush();
    }

    /// <summary>按电源选内屏刷新率；开关关着且非 desired 时不动，返回 true。已是目标值不重复写。</summary>
    internal static bool AutoScreen(bool desired = false)
    {
        if (!desired && !AppConfig.Is("screen_auto")) return true;
        var screen = ScreenNative.FindLaptopScreen();
        int max = ScreenNative.MeasureMaxRefreshRate(screen);
        if (max <= 0) return false;
        bool onAc = SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online;
        int target = onAc ? max : Math.Min(MIN_RATE, max);
        if (ScreenNative.GetRefreshRate(screen) == target) return true;
        bool ok = ScreenNative.IsDisplayChangeSuccess(ScreenNative.SetRefreshRate(screen, target));
        Logger.WriteLine($"[auto-refresh] {(onAc ? "插电" : "电池")} ⇒ {target}Hz {(ok ? "OK" : "失败")}");
        return ok;
    }
}
