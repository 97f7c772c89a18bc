/*
 * Caches two display probes for 60 seconds each under one shared lock: the measured maximum
 * refresh rate of the laptop screen, and whether screen brightness can be read. Only successful
 * results are stored, so a failed probe runs again on the next call. Invalidate clears both caches
 * so the next calls probe afresh.
 */
namespace CalleVel;

internal static class ScreenGateProbe
{
    internal const int CacheTtlMs = 60_000;

    private static readonly object Sync = new();
    /// <summary>
    /// -1 means nothing is cached. A hit needs a value above zero, so a zero result is returned to
    /// the caller but never served from the cache.
    /// </summary>
    private static int _win32MaxValue = -1;
    private static long _win32MaxAt;
    private static long _wmiBrightAt;
    private static bool _wmiBrightValue;

    internal static void Invalidate()
    {
        lock (Sync)
        {
            _win32MaxValue = -1;
            _win32MaxAt = 0;
            _wmiBrightValue = false;
            _wmiBrightAt = 0;
        }
    }

    internal static int Win32MaxRefreshRate()
    {
        // The time is taken before probing, so the cache age counts from the start of the
        // measurement. The lock is released while the native call runs, so two concurrent callers
        // may both measure, and the later store wins.
        var now = Environment.TickCount64;
        lock (Sync)
        {
            if (_win32MaxValue > 0 && now - _win32MaxAt < CacheTtlMs)
            {
                return _win32MaxValue;
            }
        }

        int value;
        try
        {
            value = Display.ScreenNative.MeasureMaxRefreshRate(
                Display.ScreenNative.FindLaptopScreen(false));
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged(
                "screen-gate-win32-fail",
                "screen-gate: Win32 刷新率实测失败（按读不到处理）：" + ex.Message);
            value = -1;
        }

        lock (Sync)
        {
            if (value > 0)
            {
                _win32MaxValue = value;
                _win32MaxAt = now;
            }
        }

        return value;
    }

    internal static bool WmiBrightnessReadable()
    {
        var now = Environment.TickCount64;
        lock (Sync)
        {
            if (_wmiBrightValue && now - _wmiBrightAt < CacheTtlMs)
            {
                return true;
            }
        }

        bool ok;
        try
        {
            // Only the success flag is used; the brightness value itself is discarded, and a false
            // result is never cached.
            ok = Display.ScreenBrightness.TryGet(out _);
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged(
                "screen-gate-wmi-fail",
                "screen-gate: WMI 亮度探测失败（按读不到处理）：" + ex.Message);
            ok = false;
        }

        lock (Sync)
        {
            if (ok)
            {
                _wmiBrightValue = true;
                _wmiBrightAt = now;
            }
        }

        return ok;
    }
}
