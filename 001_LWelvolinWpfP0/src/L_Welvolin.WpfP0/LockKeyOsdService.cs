using System.Windows.Threading;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 大写 / 数字锁定软屏显：每 250 ms 读一次锁定键，变了就弹 OSD 并发 <see cref="Changed"/>（"capslock" / "numpad"）。
/// 首次读数只作基准。读不了（非 Windows）就停掉轮询。
/// </summary>
internal static class LockKeyOsdService
{
    private static readonly (string Key, Func<bool> Read)[] Keys =
    {
        ("capslock", NativeLockKey.IsCapsLockOn),
        ("numpad", NativeLockKey.IsNumLockOn),
    };

    private static readonly Dictionary<string, bool> Last = new();
    private static DispatcherTimer? _timer;

    internal static event Action<string, bool>? Changed;

    internal static void Start()
    {
        if (_timer != null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    private static void Poll()
    {
        foreach (var (key, read) in Keys)
        {
            bool on;
            try { on = read(); }
            catch (Exception ex)
            {
                // Any read failure stops polling for good. Start will not restart it because
                // _timer stays non-null.
                _timer?.Stop();
                Logger.WriteLine("[lock-osd] 读锁定键失败，停止：" + ex.Message);
                return;
            }
            // The first read of each key only stores a baseline, so no OSD shows at startup. Later
            // polls fire only when the value differs.
            bool primed = Last.TryGetValue(key, out bool was);
            Last[key] = on;
            if (!primed || was == on) continue;
            OsdService.ShowQuickSwitch(key, on);
            Changed?.Invoke(key, on);
        }
    }
}
