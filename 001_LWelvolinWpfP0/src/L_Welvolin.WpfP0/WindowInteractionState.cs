namespace L_Welvolin.WpfP0;

/// <summary>窗口拖动/缩放/滚轮进行中：这段时间后台刷新让路，交互停下后再补上。</summary>
internal static class WindowInteractionState
{
    private const long HoldMs = 400;
    private static long _lastTick = long.MinValue / 2;

    internal static bool Active => Environment.TickCount64 - Interlocked.Read(ref _lastTick) < HoldMs;

    internal static void Note() => Interlocked.Exchange(ref _lastTick, Environment.TickCount64);

    internal static void Clear() => Interlocked.Exchange(ref _lastTick, long.MinValue / 2);
}
