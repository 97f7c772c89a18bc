using System.Text;

/// <summary>
/// 应用日志：追加写入 %AppData%\CalleVel\log.txt（与 config.json 同目录）。
/// 写入先进内存缓冲，由后台定时冲刷；进程未处理异常时立即冲刷缓冲并记下 <see cref="CrashFlushed"/>。
/// </summary>
internal static class Logger
{
    private const long MaxLogBytes = 4 * 1024 * 1024;

    private static readonly object Gate = new();
    private static readonly object FileGate = new();
    private static readonly StringBuilder Pending = new();
    private static readonly Dictionary<string, string> LastByKey = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, long> ThrottleByKey = new(StringComparer.Ordinal);
    private static readonly Timer FlushTimer = new(_ => Flush(), null, 500, 500);

    static Logger()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Append("CRASH", "未处理异常：" + e.ExceptionObject);
            Flush();
            CrashFlushed = true;
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
    }

    internal static string LogFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalleVel", "log.txt");

    /// <summary>本进程曾因崩溃冲刷过日志缓冲。</summary>
    internal static bool CrashFlushed { get; private set; }

    internal static void WriteLine(string? message) => Append("INFO", message);

    internal static void WriteError(string? message) => Append("ERROR", message);

    internal static void WriteDebug(string? message) => Append("DEBUG", message);

    /// <summary>同一 key 的内容与上次不同才写（状态变化日志，避免刷屏）。</summary>
    internal static void WriteLineIfChanged(string key, string? message)
    {
        if (TryMarkChanged(key, message ?? "")) WriteLine(message);
    }

    internal static void WriteErrorIfChanged(string key, string? message)
    {
        if (TryMarkChanged(key, message ?? "")) WriteError(message);
    }

    /// <summary>同一 key 在 intervalMs 内只写一次。</summary>
    internal static void WriteLineThrottled(string key, string? message, int intervalMs)
    {
        long now = Environment.TickCount64;
        lock (Gate)
        {
            if (ThrottleByKey.TryGetValue(key, out long last) && now - last < intervalMs) return;
            ThrottleByKey[key] = now;
        }
        WriteLine(message);
    }

    /// <summary>记下 key 的最新值；与上次不同返回 true。</summary>
    internal static bool TryMarkChanged(string key, string value)
    {
        lock (Gate)
        {
            if (LastByKey.TryGetValue(key, out var last) && last == value) return false;
            LastByKey[key] = value;
            return true;
        }
    }

    private static void Append(string level, string? message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}";
        System.Diagnostics.Debug.WriteLine(line);
        lock (Gate) Pending.AppendLine(line);
    }

    /// <summary>把缓冲写入日志文件；超过上限先轮转到 log.txt.1。写失败吞掉，日志绝不影响业务。</summary>
    internal static void Flush()
    {
        lock (FileGate)
        try
        {
            string text;
            lock (Gate)
            {
                if (Pending.Length == 0) return;
                text = Pending.ToString();
                Pending.Clear();
            }
            var file = LogFile;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var info = new FileInfo(file);
            if (info.Exists && info.Length > MaxLogBytes)
                File.Move(file, file + ".1", overwrite: true);
            File.AppendAllText(file, text, Encoding.UTF8);
        }
        catch
        {
        }
    }
}
