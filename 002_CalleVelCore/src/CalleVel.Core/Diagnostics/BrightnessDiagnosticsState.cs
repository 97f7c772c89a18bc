namespace CalleVel.Diagnostics;

/// <summary>本进程最近一次亮度读 / 写的结果，供诊断包「屏幕亮度」一节展示。</summary>
internal static class BrightnessDiagnosticsState
{
    private static readonly object Sync = new();

    internal static DateTime LastReadUtc { get; private set; } = DateTime.MinValue;
    internal static bool LastReadOk { get; private set; }
    internal static string LastReadSource { get; private set; } = "";
    internal static string LastReadReason { get; private set; } = "";

    internal static DateTime LastWriteUtc { get; private set; } = DateTime.MinValue;
    internal static bool LastWriteOk { get; private set; }
    /// <summary>请求值（%）；未发生为 -1。</summary>
    internal static int LastWriteRequested { get; private set; } = -1;
    /// <summary>写后回读值（%）；读不到或未发生为 -1。</summary>
    internal static int LastWriteApplied { get; private set; } = -1;

    internal static void RecordRead(bool ok, string source, string reason)
    {
        lock (Sync)
        {
            LastReadUtc = DateTime.UtcNow;
            LastReadOk = ok;
            LastReadSource = source;
            LastReadReason = reason;
        }
    }

    internal static void RecordWrite(bool ok, int requested, int applied)
    {
        lock (Sync)
        {
            LastWriteUtc = DateTime.UtcNow;
            LastWriteOk = ok;
            LastWriteRequested = requested;
            LastWriteApplied = applied;
        }
    }
}
