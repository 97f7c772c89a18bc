/*
 * Keeps the pinned charge state in place: one process-wide timer re-reads the gate and upper-limit
 * EC registers every 4 s and rewrites whichever has drifted. Start, Stop and Tick share the timer,
 * the target and the read-failure counter under the Gate lock, but the EC reads and writes run
 * outside the lock. Eligibility comes from ChargeGatePin (switch enabled and pin marker set) and
 * is checked again on every tick, so clearing either one stops the timer at the next tick.
 * ResumeIfPinned rebuilds the timer from the stored target after a restart.
 */
namespace CalleVel.Hardware;

/// <summary>
///   钉住门控期间的心跳守护：每隔几秒核对一次门控寄存器与上限寄存器是否还对。
///   固件可能在开机、唤醒、插拔电源等时机把它们改回默认值，心跳守护负责重新写回。
/// </summary>
internal static class ChargeGateKeepAlive
{
    private const int IntervalMs = 4000; // 够及时发现被改回，又不至于频繁读 EC
    private static readonly object Gate = new();
    private static System.Threading.Timer? _timer;
    /// <summary>
    /// Each tick reads this under the lock, so calling Start with a new percent retargets a running
    /// timer without recreating it.
    /// </summary>
    private static int _target; // 心跳要维持的百分比（钉住期间的目标值）
    /// <summary>
    /// Counts consecutive ticks that ended on a failed read; Start, Stop and any tick that reads
    /// both registers reset it to 0.
    /// </summary>
    private static int _consecutiveReadFailures;

    /// <summary>开始（或改对）心跳。targetPercent 即钉住的百分比。</summary>
    internal static void Start(int targetPercent)
    {
        // An ineligible Start also tears down a timer that is already running instead of leaving
        // it alive.
        if (!IsEligible()) { Stop(); return; }

        lock (Gate)
        {
            _target = targetPercent;
            _consecutiveReadFailures = 0;
            // Only the first Start creates the timer; later calls change only the target and the
            // counter, so the period keeps its phase.
            if (_timer is null)
            {
                _timer = new System.Threading.Timer(Tick, null, IntervalMs, IntervalMs);
                Logger.WriteLine($"[charge-gate] 心跳守护启动：每 {IntervalMs}ms 核对 0x{EcChargeLimit.GateRegister:X3} 与 0x{EcChargeLimit.UpperRegister:X3}（目标 {targetPercent}%）");
            }
        }
    }

    /// <summary>停止心跳（关闭开关 / 归还门控走这里）。</summary>
    internal static void Stop()
    {
        lock (Gate)
        {
            // Repeated calls return here without logging again.
            if (_timer is null) return;
            _timer.Dispose();
            _timer = null;
            _consecutiveReadFailures = 0;
            Logger.WriteLine("[charge-gate] 心跳守护已停止");
        }
    }

    /// <summary>进程重启后按配置里记录的钉住档位重建心跳（仅 40–99% 的档位）。</summary>
    internal static void ResumeIfPinned()
    {
        if (!IsEligible()) return;
        int target = ChargeGatePin.PinnedTarget;
        // Only 40..99 qualifies, so 100 and the -1 default for a missing key both skip the resume.
        if (target is >= 40 and < 100)
        {
            Start(target);
        }
    }

    private static bool IsEligible() => ChargeGatePin.Enabled && ChargeGatePin.IsPinnedByUs;

    private static void Tick(object? state)
    {
        try
        {
            // A callback already queued when Stop disposed the timer sees null here and returns
            // without touching the EC.
            lock (Gate) { if (_timer is null) return; } // Stop() 竞态收尾
            if (!IsEligible()) { Stop(); return; }

            int target;
            lock (Gate) { target = _target; }
            // Uses the same 40..99 window as ResumeIfPinned; with an out-of-range target the timer
            // keeps running but each tick does nothing.
            if (target is < 40 or >= 100) return; // 非钉住档位——别动

            // 门控：≠0x04 就改回；钉住档一直应保持 0x04
            if (!AcpiDriverEc.TryReadByte(EcChargeLimit.GateRegister, out byte gateRaw))
            { NoteReadFailure(); return; }
            if (gateRaw != EcChargeLimit.GateOpenValue)
            {
                if (AcpiDriverEc.TryWriteByte(EcChargeLimit.GateRegister, EcChargeLimit.GateOpenValue))
                    Logger.WriteLine($"[charge-gate] 心跳自愈：门控 0x{EcChargeLimit.GateRegister:X3} 被改回 0x{gateRaw:X2} ⇒ 重新钉住 4");
                else
                    Logger.WriteErrorIfChanged("charge-gate-readd-fail", $"[charge-gate] 心跳自愈失败：门控 0x{EcChargeLimit.GateRegister:X3} 写不回 4");
            }

            // 上限寄存器（低 7 位为百分比）：偏离 target 且 bit7 未置位时重申
            if (!AcpiDriverEc.TryReadByte(EcChargeLimit.UpperRegister, out byte upperRaw))
            { NoteReadFailure(); return; }
            int currentPercent = upperRaw & EcChargeLimit.PercentMask;
            // Example with the low-7-bit mask: raw 0x50 is 80%, so with target 60 and bit7 clear
            // the value 60 is written back. Raw 0xD0 has bit7 set and is left untouched even
            // though its percent differs.
            if (currentPercent != target && (upperRaw & EcChargeLimit.EnabledFlagMask) == 0)
            {
                if (AcpiDriverEc.TryWriteByte(EcChargeLimit.UpperRegister, (byte)target))
                    Logger.WriteLine($"[charge-gate] 心跳自愈：上限 0x{EcChargeLimit.UpperRegister:X3} 现 {currentPercent}% ⇒ 重申 {target}%");
                else
                    Logger.WriteErrorIfChanged("charge-gate-reassert-fail", $"[charge-gate] 心跳自愈失败：上限 0x{EcChargeLimit.UpperRegister:X3} 写不回 {target}%");
            }

            // Reached only when both reads succeeded, whether or not the writes did, so a failed
            // write does not add to the read-failure count.
            ResetReadFailures();
        }
        catch (Exception ex)
        {
            // An exception escaping a thread-pool timer callback would end the process, so every
            // failure stops here.
            Logger.WriteErrorIfChanged("charge-gate-tick", "[charge-gate] 心跳异常：" + ex.Message);
        }
    }

    private static void NoteReadFailure()
    {
        int n;
        lock (Gate) { n = ++_consecutiveReadFailures; }
        // Logs only when the count reaches exactly 3; later failures keep counting silently while
        // each tick still tries the reads.
        if (n == 3)
            Logger.WriteErrorIfChanged("charge-gate-read",
                "[charge-gate] 心跳连续 3 次读不到 EC（通道不可用），暂停自愈直到下次写入");
    }

    private static void ResetReadFailures()
    {
        lock (Gate) { _consecutiveReadFailures = 0; }
    }
}
