namespace CalleVel.Hardware;

/// <summary>GCU 预热窗口：服务刚启动/刚导入时给它一段时间就绪，期间不把 GCU 未连接当故障。</summary>
internal static class GcuWarmup
{
    private static long _untilTick;
    private static string _reason = "";

    internal static bool IsActive => RemainingSeconds > 0;

    internal static string Reason => _reason;

    internal static int RemainingSeconds =>
        (int)Math.Max(0, (Interlocked.Read(ref _untilTick) - Environment.TickCount64 + 999) / 1000);

    internal static void Begin(string reason, int seconds)
    {
        _reason = reason;
        Interlocked.Exchange(ref _untilTick, Environment.TickCount64 + seconds * 1000L);
        Logger.WriteLine($"[gcu-warmup] 预热 {seconds} 秒：{reason}");
    }

    internal static void End() => Interlocked.Exchange(ref _untilTick, 0);
}
