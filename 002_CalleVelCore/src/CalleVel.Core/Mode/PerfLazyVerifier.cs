/*
 * Tracks performance-mode steps that were sent but not yet confirmed, and re-reads each one on a
 * schedule until the read-back matches or a deadline passes. Register stores the outcome for its
 * mode and queues each verifiable Sent step. It also starts a single background loop, guarded by
 * _loopRunning under _lock. The loop takes due items, awaits the injected probe for each, and then
 * does one of three things: marks the step Confirmed or Stale in the stored outcome, drops it
 * quietly when nothing could be read, or schedules the next probe. Upgraded outcomes go to
 * onUpgraded outside the lock, and CompareLive maps a live snapshot to the same true/false/null
 * result a probe returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CalleVel.Properties;

namespace CalleVel.Mode
{
    internal sealed class PerfLazyVerifier
    {
        /// <summary>
        /// Each delay is a gap measured from the previous probe, not from registration. With
        /// 300/2000/4000 the probes fall about 300ms, 2.3s and 6.3s after registration, plus loop
        /// latency, and then every RefreshProbeIntervalMs. An empty array starts directly on the
        /// refresh interval.
        /// </summary>
        internal static int[] ProbeDelaysMs { get; set; } = new[] { 300, 2000, 4000 };

        internal static int RefreshProbeIntervalMs { get; set; } = 1000;

        /// <summary>
        /// This is measured from registration, but it is checked only after a probe returns. A step
        /// can therefore outlive it by up to one probe gap plus the probe's own duration.
        /// </summary>
        internal static int DeadlineMs { get; set; } = 30000;

        /// <summary>
        /// LoopAsync clamps this to at least 50ms.
        /// </summary>
        internal static int LoopIntervalMs { get; set; } = 250;

        /// <summary>
        /// Guards _pending, _lastOutcome and _loopRunning, and also the scheduling fields of
        /// Pending items.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<Pending> _pending = new List<Pending>();
        /// <summary>
        /// Holds the latest outcome per mode id. Upgrade writes its rebuilt copy back here, so
        /// later upgrades build on earlier ones.
        /// </summary>
        private readonly Dictionary<string, PerfApplyOutcome> _lastOutcome =
            new Dictionary<string, PerfApplyOutcome>(StringComparer.Ordinal);
        /// <summary>
        /// The probe returns true when the read-back matches the target, false when it differs, and
        /// null when nothing could be read.
        /// </summary>
        private readonly Func<PerfApplyStep, Task<bool?>> _probe;
        private readonly Action<PerfApplyOutcome> _onUpgraded;
        private readonly Action _onGpuOverclockConfirmed;
        /// <summary>
        /// Holds 0 or 1 and is only changed under _lock, so at most one loop runs at a time.
        /// </summary>
        private int _loopRunning;

        internal PerfLazyVerifier(
            Func<PerfApplyStep, Task<bool?>> probe,
            Action<PerfApplyOutcome> onUpgraded,
            Action onGpuOverclockConfirmed)
        {
            _probe = probe ?? throw new ArgumentNullException(nameof(probe));
            _onUpgraded = onUpgraded ?? throw new ArgumentNullException(nameof(onUpgraded));
            _onGpuOverclockConfirmed = onGpuOverclockConfirmed ?? throw new ArgumentNullException(nameof(onGpuOverclockConfirmed));
        }

        internal int PendingCount
        {
            get
            {
                lock (_lock)
                {
                    return _pending.Count;
                }
            }
        }

        internal void Register(PerfApplyOutcome outcome, bool gpuOverclockReadbackAvailable)
        {
            ArgumentNullException.ThrowIfNull(outcome);

            // This count ignores each step's Result. An outcome with no verifiable step kind
            // returns here and leaves the stored outcome and the pending items for its mode
            // untouched.
            int verifiableSent = outcome.Steps
                .Select(s => s.Step)
                .Where(step => IsVerifiable(step, gpuOverclockReadbackAvailable))
                .Count();
            if (verifiableSent == 0)
            {
                return;
            }

            long now = Environment.TickCount64;
            var registered = new List<PerfApplyStep>();
            lock (_lock)
            {
                // Storing the new outcome and dropping the mode's older pending items means a
                // reapply supersedes any earlier verification of that mode.
                _lastOutcome[outcome.ModeId] = outcome;
                _pending.RemoveAll(p => string.Equals(p.ModeId, outcome.ModeId, StringComparison.Ordinal));

                foreach (var step in outcome.Steps)
                {
                    if (step.Result != PerfApplyResult.Sent)
                    {
                        continue;
                    }
                    if (!IsVerifiable(step.Step, gpuOverclockReadbackAvailable))
                    {
                        continue;
                    }

                    registered.Add(step.Step);
                    // Worked example: registering at tick T gives a deadline of T+30000 and a
                    // first probe at T+300.
                    _pending.Add(new Pending
                    {
                        ModeId = outcome.ModeId,
                        Step = step.Step,
                        StartedTicks = now,
                        DeadlineTicks = now + DeadlineMs,
                        Stage = 0,
                        NextProbeTicks = now + (ProbeDelaysMs.Length > 0 ? ProbeDelaysMs[0] : RefreshProbeIntervalMs),
                    });
                }

                // The flag is set inside the same lock the loop uses to exit. A registration
                // therefore either keeps the running loop alive or starts a new one, and never
                // both.
                if (_pending.Count > 0 && _loopRunning == 0)
                {
                    _loopRunning = 1;
                    _ = Task.Run(LoopAsync);
                }
            }

            // Logging happens after the lock is released.
            if (registered.Count > 0)
            {
                Logger.WriteLine(
                    $"PerfModes: lazy-verify 登记 {registered.Count} 个待确认步骤（多拍重读 {DescribeDelays()} + 每次 GCU 状态刷新，期限 {DeadlineMs / 1000}s）: " +
                    string.Join(", ", registered.Select(s => s.ToString())));
            }
        }

        /// Skip the precise schedule and probe every pending step on the next loop tick.
        internal void ProbeNow()
        {
            lock (_lock)
            {
                if (_pending.Count == 0)
                {
                    return;
                }
                foreach (var item in _pending)
                {
                    // A value of 0 makes every item due, because any TickCount64 is at least 0.
                    item.NextProbeTicks = 0;
                }
                // The loop may already have exited, so it is restarted here.
                if (_loopRunning == 0)
                {
                    _loopRunning = 1;
                    _ = Task.Run(LoopAsync);
                }
            }
        }

        /// <summary>
        /// Renders 300/2000/4000 as "300ms/2s/4s". The integer division turns 1500 into "1s".
        /// </summary>
        private static string DescribeDelays() =>
            string.Join("/", ProbeDelaysMs.Select(ms => ms < 1000 ? ms + "ms" : (ms / 1000) + "s"));

        private async Task LoopAsync()
        {
            try
            {
                while (true)
                {
                    // The loop sleeps before each pass, so even ProbeNow waits one interval.
                    await Task.Delay(Math.Max(50, LoopIntervalMs)).ConfigureAwait(false);
                    var due = TakeDue();
                    if (due.Count == 0)
                    {
                        // The emptiness check and the flag reset share the lock with Register and
                        // ProbeNow, so an item added concurrently cannot be left without a running
                        // loop.
                        lock (_lock)
                        {
                            if (_pending.Count == 0)
                            {
                                _loopRunning = 0;
                                return;
                            }
                        }
                        continue;
                    }

                    foreach (var item in due)
                    {
                        // Due items are probed one after another, never in parallel.
                        await EvaluateAsync(item).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("PerfModes: lazy-verify loop failed: " + ex.Message);
                lock (_lock)
                {
                    // Clearing the flag lets the next Register or ProbeNow start a new loop. The
                    // remaining pending items are kept.
                    _loopRunning = 0;
                }
            }
        }

        private List<Pending> TakeDue()
        {
            long now = Environment.TickCount64;
            var due = new List<Pending>();
            lock (_lock)
            {
                foreach (var item in _pending)
                {
                    if (now >= item.NextProbeTicks)
                    {
                        // Park the item until the next loop iteration finishes evaluating it, so a
                        // slow probe can't be picked up twice concurrently.
                        item.NextProbeTicks = now + 100000;
                        due.Add(item);
                    }
                }
            }
            return due;
        }

        private async Task EvaluateAsync(Pending item)
        {
            // A probe exception is treated the same as an unreadable result.
            bool? read;
            try
            {
                read = await _probe(item.Step).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("PerfModes: lazy-verify probe failed (" + item.Step + "): " + ex.Message);
                read = null;
            }

            item.ProbeCount++;
            long now = Environment.TickCount64;
            long elapsedMs = now - item.StartedTicks;

            // A matching read confirms the step even if the deadline has already passed.
            if (read == true)
            {
                Upgrade(item, PerfApplyResult.Confirmed, "", elapsedMs);
                return;
            }

            // At the deadline only the last read decides. False marks the step Stale. Null removes
            // it and leaves the step Sent in the stored outcome, with no callback.
            if (now >= item.DeadlineTicks)
            {
                if (read == false)
                {
                    Upgrade(item, PerfApplyResult.Stale, Strings.PerfModeStaleDetail, elapsedMs);
                }
                else
                {
                    Logger.WriteLine(
                        $"PerfModes: lazy-verify {item.Step} 期限({DeadlineMs / 1000}s)到，但一直读不到回读值（无可回读通道，共 {item.ProbeCount} 拍）⇒ 维持「已下发，暂时确认不了」：不当失败，也不标「可能没生效」");
                    Remove(item);
                }
                return;
            }

            // Worked example: after the first probe Stage becomes 1 and the next gap is
            // ProbeDelaysMs[1] = 2000. Once Stage reaches 3 the gap is RefreshProbeIntervalMs.
            // This also replaces the 100000ms parking value set in TakeDue.
            lock (_lock)
            {
                item.Stage++;
                int next = item.Stage < ProbeDelaysMs.Length ? ProbeDelaysMs[item.Stage] : RefreshProbeIntervalMs;
                item.NextProbeTicks = now + next;
            }
        }

        private void Upgrade(Pending item, PerfApplyResult result, string detail, long elapsedMs)
        {
            PerfApplyOutcome? upgraded = null;
            lock (_lock)
            {
                _pending.Remove(item);
                if (_lastOutcome.TryGetValue(item.ModeId, out var live))
                {
                    var rebuilt = new List<PerfApplyStepOutcome>(live.Steps.Count);
                    bool replaced = false;
                    foreach (var s in live.Steps)
                    {
                        // Only the first Sent step equal to the item is replaced, so duplicate
                        // steps are upgraded one per pending item.
                        if (!replaced && s.Result == PerfApplyResult.Sent && IsSameStep(s.Step, item.Step))
                        {
                            replaced = true;
                            rebuilt.Add(s with { Result = result, Detail = detail });
                        }
                        else
                        {
                            rebuilt.Add(s);
                        }
                    }

                    // When no Sent match remains, no outcome is rebuilt and onUpgraded is not
                    // called. The log lines below still run.
                    if (replaced)
                    {
                        // The with expressions produce new records and leave the old outcome
                        // unchanged. LazyUpgrade marks the outcome as changed by this verifier.
                        upgraded = live with { Steps = rebuilt, LazyUpgrade = true };
                        _lastOutcome[item.ModeId] = upgraded;
                    }
                }
            }

            if (result == PerfApplyResult.Confirmed)
            {
                Logger.WriteLine($"PerfModes: lazy-verify {item.Step} -> 已确认（第 {item.ProbeCount} 拍读到与目标一致，下发后 {elapsedMs}ms）");
                if (IsGpuOverclockStep(item.Step))
                {
                    // This callback's exceptions are caught so that onUpgraded still runs
                    // afterwards.
                    try
                    {
                        _onGpuOverclockConfirmed();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLine("PerfModes: lazy-verify GPU OC confirm callback failed: " + ex.Message);
                    }
                }
            }
            else
            {
                Logger.WriteLine($"PerfModes: lazy-verify {item.Step} 期限({DeadlineMs / 1000}s)到仍未读到一致 ⇒ 标记「可能没生效」（仍不算失败，可以再点一次『应用』），共读 {item.ProbeCount} 拍 / {elapsedMs}ms");
            }

            if (upgraded != null)
            {
                // The call happens outside the lock. An exception from it is not caught here and
                // ends the loop through LoopAsync's catch.
                _onUpgraded(upgraded);
            }
        }

        private void Remove(Pending item)
        {
            lock (_lock)
            {
                _pending.Remove(item);
            }
        }

        /// <summary>
        /// GPU overclock apply steps count only when read-back is available. Firmware writes count
        /// only for the thirteen keys that CompareLive can also compare.
        /// </summary>
        private static bool IsVerifiable(PerfApplyStep step, bool gpuOverclockReadbackAvailable)
        {
            if (step.Kind == PerfApplyStepKind.ApplyGpuOverclock)
            {
                return gpuOverclockReadbackAvailable;
            }
            if (step.Kind != PerfApplyStepKind.WriteFirmwareField)
            {
                return false;
            }
            return step.WireKey switch
            {
                "PL1" => true,
                "PL2" => true,
                "PL4" => true,
                "CpuTccOffsetSwitch" => true,
                "OverClockingSwitch" => true,
                "CpuTccOffset" => true,
                "GpuConfigurableTGPTarget" => true,
                "GpuDynamicBoostSwitch" => true,
                "FanSwitchSpeedEnabled" => true,
                "GpuDynamicBoost" => true,
                "FanSwitchSpeed" => true,
                "GpuCoreClockOffsetOC" => true,
                "GpuMemoryClockOffsetOC" => true,
                _ => false,
            };
        }

        /// <summary>
        /// This matches on WireKey whatever the kind, so firmware writes of the overclock keys also
        /// trigger the GPU overclock callback.
        /// </summary>
        internal static bool IsGpuOverclockStep(PerfApplyStep step) =>
            step.Kind == PerfApplyStepKind.ApplyGpuOverclock ||
            step.WireKey is "OverClockingSwitch" or "GpuCoreClockOffsetOC" or "GpuMemoryClockOffsetOC";

        /// <summary>
        /// Value and Number are compared as well, so the same key with a different target is a
        /// different step.
        /// </summary>
        private static bool IsSameStep(PerfApplyStep a, PerfApplyStep b) =>
            a.Kind == b.Kind
            && string.Equals(a.WireKey, b.WireKey, StringComparison.Ordinal)
            && string.Equals(a.Value, b.Value, StringComparison.Ordinal)
            && a.Number == b.Number
            && a.GpuOffsets.Equals(b.GpuOffsets);

        /// Compares a firmware step's target with the live snapshot; null when it can't be read.
        internal static bool? CompareLive(PerfLiveSnapshot? live, PerfApplyStep step)
        {
            // The target must parse as an invariant-culture integer. For example, "45" gives 45,
            // while "on" or an empty Value yields null.
            if (live is null || step.Kind != PerfApplyStepKind.WriteFirmwareField
                || !int.TryParse(step.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int want))
            {
                return null;
            }

            return step.WireKey switch
            {
                "PL1" => Compare(live.Pl1, want),
                "PL2" => Compare(live.Pl2, want),
                "PL4" => Compare(live.Pl4, want),
                "CpuTccOffsetSwitch" => CompareSwitch(live.TccOn, want),
                "CpuTccOffset" => Compare(live.TccTarget, want),
                "GpuConfigurableTGPTarget" => Compare(live.GpuTgp, want),
                "GpuDynamicBoostSwitch" => CompareSwitch(live.GpuDynamicBoostOn, want),
                "GpuDynamicBoost" => Compare(live.GpuDynamicBoost, want),
                "FanSwitchSpeedEnabled" => CompareSwitch(live.FanSwitchSpeedOn, want),
                "FanSwitchSpeed" => Compare(live.FanSwitchSpeedMs, want),
                "OverClockingSwitch" => CompareSwitch(live.GpuOverclockOn, want),
                "GpuCoreClockOffsetOC" => Compare(live.GpuCoreOffset, want),
                "GpuMemoryClockOffsetOC" => Compare(live.GpuMemoryOffset, want),
                _ => null,
            };

            // A missing live value means the key could not be read, which is distinct from a
            // mismatch.
            static bool? Compare(int? actual, int expected)
            {
                if (actual is null)
                {
                    return null;
                }
                return actual.Value == expected;
            }

            // A target of 1 means on and any other number means off. For example, a target of 0
            // against a live value of true returns false.
            static bool? CompareSwitch(bool? actual, int expected)
            {
                if (actual is null)
                {
                    return null;
                }
                return actual.Value == (expected == 1);
            }
        }

        /// <summary>
        /// A mutable record shared by reference between _pending and the loop. Stage indexes
        /// ProbeDelaysMs, and ProbeCount counts completed probes for the log lines.
        /// </summary>
        private sealed class Pending
        {
            public string ModeId = "";
            public PerfApplyStep Step;
            public long StartedTicks;
            public long DeadlineTicks;
            public int Stage;
            public long NextProbeTicks;
            public int ProbeCount;
        }
    }
}
