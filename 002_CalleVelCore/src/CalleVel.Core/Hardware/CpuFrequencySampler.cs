/*
 * Converts the PDH performance percentage into MHz by multiplying it by the base clock. Sample
 * never blocks: when the counter or the base clock is not ready, it starts Initialize in the
 * background and returns null. Initialize reads the base clock (registry ~MHz, then WMI), creates
 * and primes the counter, and publishes both under _sync. A failed initialization waits 30 s
 * before the next attempt, and a failed read drops the counter and waits 5 s. Reset clears the
 * wait, and after Dispose every Sample returns null and Reset does nothing.
 */
using System.Diagnostics;

using Microsoft.Win32;

namespace CalleVel.Hardware;

/// <summary>
///   CPU 有效时钟采样器。PDH "\Processor Information(_Total)\% Processor Performance"
///   返回相对基准的百分比（100 = 基准频率，>100 = Boost），乘基准频率得 MHz。
///
///   null ⇒ 采样尚未就绪或本次没读到有效百分比。
/// </summary>
internal sealed class CpuFrequencySampler:IDisposable {

    private const string CategoryName = "Processor Information";
    private const string CounterName = "% Processor Performance";   // 相对基准频率的百分比
    private const string InstanceName = "_Total";
    private readonly object _sync = new();
    private PerformanceCounter? _counter; // null ⇒ 尚未就绪 / 已失效
    private int _maxClockMhz;             // 0 ⇒ 尚未就绪
    /// <summary>
    /// CompareExchange from 0 to 1 lets only one caller start Initialize; Initialize's finally
    /// block sets it back to 0.
    /// </summary>
    private int _initializing;            // 0/1，用 Interlocked 做一次性守门，避免重复初始化
    /// <summary>
    /// A TickCount64 deadline that StartInitialization honours; 0 means no wait.
    /// </summary>
    private long _nextInitializationTick; // 初始化失败后的有界退避
    private bool _disposed;

    /// <summary>
    ///   PDH 百分比 × 基准频率 = CPU 频率 MHz（= Task Manager 口径）。
    ///   没有可用源时返回 null，由 UI 显示 "-"。
    /// </summary>
    public int? Sample() {
        PerformanceCounter? counter;
        int maxClockMhz;
        lock (_sync) {
            if (_disposed) return null;
            counter = _counter;
            maxClockMhz = _maxClockMhz;
        }
        if (counter is null || maxClockMhz <= 0) {
            StartInitialization();
            return null;
        }
        try {
            float percent = counter.NextValue();
            // Example: 135.4% with a 3000 MHz base gives 4062 MHz. NaN, infinity, zero or a
            // negative value gives null.
            return !float.IsFinite(percent) || percent <= 0f
                ? null
                : (int)Math.Round(percent * maxClockMhz / 100d);
        }
        catch (Exception ex) {
            // The counter threw, so it is dropped, and the next Sample may start initialization
            // again after 5 s.
            InvalidateCounter(counter, ex);
            return null;
        }
    }

    public void Reset() {
        lock (_sync) {
            if (_disposed) return;
            // Reset clears only the wait; if a counter is already published, StartInitialization
            // returns without doing anything.
            _nextInitializationTick = 0;
        }
        StartInitialization();
    }

    private void StartInitialization() {
        var now = Environment.TickCount64;
        lock (_sync) {
            // The disposed, published, deadline and in-progress checks all run under the same lock
            // that Initialize uses to publish.
            if (_disposed || _counter is not null || now < _nextInitializationTick ||
                Interlocked.CompareExchange(ref _initializing, 1, 0) != 0) return;
        }
        // Runs on the thread pool so that Sample never waits for the registry, WMI or counter
        // creation.
        Task.Run(Initialize);
    }

    private void Initialize() {
        PerformanceCounter? counter = null;
        try {
            int maxClockMhz = ReadMaxClockMhz();
            // With no base clock the counter is never created, and the finally block still sets
            // the 30 s wait.
            if (maxClockMhz <= 0) {
                Logger.WriteLineThrottled("cpu-freq", "CPU base clock (Win32_Processor.MaxClockSpeed) unavailable; frequency sampler disabled.", 30000);
                return;
            }
            counter = new PerformanceCounter(CategoryName, CounterName, InstanceName, readOnly: true);
            counter.NextValue(); // 首次采样恒为 0，先取一次丢弃
            lock (_sync) {
                if (_disposed) return;
                _maxClockMhz = maxClockMhz;
                _counter = counter;
                // Clearing the local stops the finally block from disposing the published counter.
                // If Dispose ran first, the local is still set and the finally block disposes it.
                counter = null;
            }
            Logger.WriteLine("CPU frequency source: % Processor Performance × " + maxClockMhz + " MHz (task-manager parity)");
        }
        catch (Exception ex) {
            Logger.WriteLineThrottled("cpu-freq", "CPU frequency counter initialization failed: " + ex.Message, 30000);
        }
        finally {
            counter?.Dispose();
            lock (_sync) {
                Interlocked.Exchange(ref _initializing, 0);
                // After any failure path _counter is still null, so the next attempt comes no
                // sooner than 30 s later.
                if (_counter is null) _nextInitializationTick = Environment.TickCount64 + 30_000;
            }
        }
    }

    /// <summary>
    ///   CPU 基准频率：优先读注册表 ~MHz（值名含 "~" 字符，RegistryKey.GetValue 按字面名取即可），
    ///   注册表项不存在或值不可用时回退到 WMI Win32_Processor.MaxClockSpeed；两条路径都失败返回 0。
    /// </summary>
    private static int ReadMaxClockMhz() {
        const string subKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        try {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(subKey);
            // Only the key for processor 0 is read.
            object? raw = key?.GetValue("~MHz");
            if (raw is not null) {
                var mhzFromRegistry = Convert.ToInt32(raw);
                // A zero or negative registry value falls through to the WMI query.
                if (mhzFromRegistry > 0) return mhzFromRegistry;
            }
        }
        catch (Exception ex) {
            Logger.WriteLineThrottled("cpu-freq", "Registry ~MHz read failed: " + ex.Message, 60000);
        }
        try {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT MaxClockSpeed FROM Win32_Processor");
            foreach (System.Management.ManagementBaseObject processor in searcher.Get()) {
                object? raw = processor["MaxClockSpeed"];
                if (raw is null) continue;
                var mhz = Convert.ToInt32(raw);
                // The first processor object with a positive MaxClockSpeed wins.
                if (mhz > 0) return mhz;
            }
        }
        catch (Exception ex) {
            Logger.WriteLineThrottled("cpu-freq", "Win32_Processor.MaxClockSpeed query failed: " + ex.Message, 60000);
        }
        return 0;
    }

    private void InvalidateCounter(PerformanceCounter counter, Exception error) {
        var shouldLog = false;
        lock (_sync) {
            // Compared by reference so that a stale counter failing after another thread has
            // already cleared or replaced it cannot drop the newer one; the dispose and log then
            // happen only once.
            if (ReferenceEquals(_counter, counter)) {
                _counter = null;
                _nextInitializationTick = Environment.TickCount64 + 5_000;
                shouldLog = true;
            }
        }
        if (!shouldLog) return;
        counter.Dispose();
        Logger.WriteLineThrottled("cpu-freq", "CPU frequency counter read failed: " + error.Message, 30000);
    }

    public void Dispose() {
        PerformanceCounter? counter;
        lock (_sync) {
            _disposed = true;
            counter = _counter;
            _counter = null;
        }
        // Disposed outside the lock; an Initialize still running sees _disposed and disposes its
        // own counter.
        counter?.Dispose();
    }
}
