/*
 * Provides two diagnostics that run only while log_level is "all". Phase and Measure time a
 * synchronous section with a disposable scope and log it when it takes 40 ms or more. A
 * timer-driven heartbeat measures how long low-priority work waits on the UI Dispatcher and logs
 * stalls of 150 ms or more. The two share _inflight: scopes opened on the UI thread record the
 * current phase tag so that a stall line can name what was running. Logging is rate-limited per
 * tag and per stall, and a summary reports stall count and worst delay over roughly 60 s windows;
 * Start must be given the UI dispatcher before heartbeats run.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using CalleVel;

namespace L_Welvolin.WpfP0.Services;

internal static class UiTrace
{
    private const long PhaseThresholdMs = 40; //                 相位低于此值静默（只抓真正耗时段）
    private const long StallThresholdMs = 150; //                心跳投递延迟阈值
    private const int HeartbeatIntervalMs = 100; //              心跳周期
    private const int MaxPendingBeats = 3; //                    积压超过此数 ⇒ UI 线程已被塞满，不再投新心跳
    private const int PhaseLogMinIntervalMs = 500; //            同 tag 相位明细最小间隔
    private const int StallLogMinIntervalMs = 1000; //           卡顿明细最小间隔
    private const long SummaryIntervalMs = 60000; //             卡顿汇总周期

    /// <summary>
    /// 1 when log_level is "all"; Enabled reloads it from config at most once every 3 s.
    /// </summary>
    private static int _enabledCached;
    private static long _enabledCheckedAt;

    private static bool Enabled
    {
        get
        {
            // The check and the reload are not locked, so concurrent callers near the 3 s boundary
            // may both reload the config.
            var now = Environment.TickCount64;
            if (now - _enabledCheckedAt < 3000) // 3s 查一次配置，切换无需重启
            {
                return Volatile.Read(ref _enabledCached) != 0;
            }
            _enabledCheckedAt = now;
            var on = string.Equals(AppConfig.GetString("log_level"), "all", StringComparison.OrdinalIgnoreCase);
            Volatile.Write(ref _enabledCached, on ? 1 : 0);
            return on;
        }
    }

    // ---------------- 卡顿心跳 ----------------
    private static Dispatcher? _dispatcher;
    /// <summary>
    /// A non-null value marks Start as done, and the static field keeps the timer referenced.
    /// </summary>
    private static Timer? _heartbeat;
    private static int _pendingBeats;       // 已投递未回执的心跳数（防止堆叠）
    private static int _stallCount;         // 窗口内卡顿次数
    private static int _stallMaxMs;         // 窗口内最长卡顿
    private static long _lastStallLogAt;    // 卡顿明细限流
    /// <summary>
    /// Start resets this value, so the first summary window is measured from Start.
    /// </summary>
    private static long _windowStartedAt = Environment.TickCount64;

    /// <summary>挂载到 UI 线程的 Dispatcher。幂等。</summary>
    internal static void Start(Dispatcher dispatcher)
    {
        // The null check makes repeated calls no-ops, but it is not interlocked.
        if (_heartbeat is not null)
        {
            return;
        }
        _dispatcher = dispatcher;
        _windowStartedAt = Environment.TickCount64;
        // The first beat comes after 1 s, then one every 100 ms on a thread-pool thread.
        _heartbeat = new Timer(_ => Beat(), null, 1000, HeartbeatIntervalMs);
        if (Enabled)
        {
            Logger.WriteLine(
                "[ui-trace] 相位计时已启动（明细限流：相位 500ms/条 · 卡顿 1s/条 · 每 60s 汇总）");
        }
    }

    // ---------------- 相位计时（using 包一段同步耗时）----------------
    private static readonly IDisposable Empty = new SilentScope();
    private static readonly ConcurrentDictionary<string, long> LastPhaseLogAt =
        new(StringComparer.Ordinal);

    // 当前 UI 线程正在跑的相位
    private static string _inflight = string.Empty;

    internal static IDisposable Phase(string tag)
    {
        if (!Enabled)
        {
            // A single shared no-op scope, so disabled tracing allocates nothing per call.
            return Empty;
        }
        return new Scope(tag);
    }

    internal static T Measure<T>(string tag, Func<T> work)
    {
        if (!Enabled)
        {
            // When disabled, work runs directly without opening a scope.
            return work();
        }
        using var _ = Phase(tag);
        return work();
    }

    // ---------------- 卡顿心跳 ----------------
    /// <summary>计时器线程：投一个空转的低优先级心跳。</summary>
    private static void Beat()
    {
        var d = _dispatcher;
        if (d is null || d.HasShutdownStarted)
        {
            return;
        }
        if (!Enabled)
        {
            return;
        }
        // Increments first and backs out if over the cap, so at most 3 beats are queued; if the UI
        // thread blocks for 2 s, the queued beats report delays of up to about 2 s and the beats
        // in between are skipped.
        if (Interlocked.Increment(ref _pendingBeats) > MaxPendingBeats)
        {
            Interlocked.Decrement(ref _pendingBeats);
            return; // UI 线程已经积压，再投也是堆
        }
        var posted = Environment.TickCount64;
        try
        {
            // Background priority is below input and rendering, so the delay shows how long the UI
            // thread stays busy with higher-priority work.
            d.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                Interlocked.Decrement(ref _pendingBeats);
                var delay = Environment.TickCount64 - posted;
                if (delay >= StallThresholdMs)
                {
                    NoteStall(delay);
                }
            }));
        }
        catch
        {
            // If BeginInvoke fails, the callback will never run, so the pending count is released
            // here.
            Interlocked.Decrement(ref _pendingBeats);
        }
    }

    private static void NoteStall(long delayMs)
    {
        Interlocked.Increment(ref _stallCount);
        int max;
        // Lock-free maximum: it retries while the stored value is smaller and another thread
        // changed it between the read and the compare-exchange; delays above int.MaxValue are
        // clamped.
        while ((max = Volatile.Read(ref _stallMaxMs)) < delayMs
            && Interlocked.CompareExchange(ref _stallMaxMs, (int)Math.Min(delayMs, int.MaxValue), max) != max)
        {
            // 并发竞争自旋：另一线程先写入更大值就重读重比
        }

        var now = Environment.TickCount64;
        // Read then write without a lock, so two near-simultaneous stalls may both log; the 1 s
        // limit is approximate.
        if (now - Volatile.Read(ref _lastStallLogAt) >= StallLogMinIntervalMs)
        {
            Volatile.Write(ref _lastStallLogAt, now);
            Logger.WriteLine($"[ui-stall] delay={delayMs}ms inflight={Volatile.Read(ref _inflight)}");
        }

        // 窗口结转
        if (now - Volatile.Read(ref _windowStartedAt) >= SummaryIntervalMs)
        {
            // A summary is written only when a stall arrives after the window has passed, so a
            // quiet period produces no summary and that window runs longer than 60 s; the count
            // includes the stall just noted.
            var count = Interlocked.Exchange(ref _stallCount, 0);
            var worst = Interlocked.Exchange(ref _stallMaxMs, 0);
            Volatile.Write(ref _windowStartedAt, now);
            Logger.WriteLine($"[ui-stall] 近 {SummaryIntervalMs / 1000} 秒卡顿 {count} 次 · 最长 {worst}ms"
                + "（明细已限流）· 若长期偏高优先把 log_level 调回默认");
        }
    }

    // ---------------- 相位作用域 ----------------
    private sealed class Scope : IDisposable
    {
        private readonly string _tag;
        private readonly string _parent;
        private readonly long _started;
        private readonly bool _trackInflight;

        internal Scope(string tag)
        {
            _tag = tag;
            _started = Environment.TickCount64;
            // Only scopes opened on the UI thread, or before Start has set a dispatcher, touch
            // _inflight; scopes on background threads are timed but leave it unchanged.
            _trackInflight = _dispatcher is null || _dispatcher.CheckAccess(); // 相位只在 UI 线程进出
            // The outer tag is saved so a nested scope restores it on dispose; this relies on
            // scopes being disposed in reverse order of opening.
            _parent = _trackInflight ? Volatile.Read(ref _inflight) : string.Empty;
            if (_trackInflight)
            {
                Volatile.Write(ref _inflight, tag);
            }
        }

        public void Dispose()
        {
            var elapsed = Environment.TickCount64 - _started;
            if (_trackInflight)
            {
                // The tag is restored before the threshold check, so short phases also leave
                // _inflight correct.
                Volatile.Write(ref _inflight, _parent); // 恢复外层相位
            }
            if (elapsed < PhaseThresholdMs)
            {
                return;
            }
            var now = Environment.TickCount64;
            // A tag not yet logged counts as last logged at 0, so its first slow run is always
            // logged.
            var last = LastPhaseLogAt.TryGetValue(_tag, out var at) ? at : 0L;
            // Example: a tag that takes 60 ms twice within 300 ms is logged only the first time.
            if (now - last < PhaseLogMinIntervalMs)
            {
                return;
            }
            LastPhaseLogAt[_tag] = now;
            Logger.WriteLine($"[ui-phase] {_tag} {elapsed}ms");
        }
    }

    /// <summary>开关关闭时返回的空作用域。</summary>
    private sealed class SilentScope : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
