/*
 * Drives the EC's built-in fan curve table on Wujie machines. Start checks the platform and the
 * curve, opens an EC channel, reads a CPU temperature and the latch and isolate baselines, then
 * arms a 40 ms timer. On each tick, OnTickTable samples the temperature every 500 ms. When the
 * curve hash changes it writes the whole threshold and duty table through ApplyTable, and on a
 * heartbeat it reads the duty slots back to relock them if they drifted. Stop, the
 * over-temperature and read-failure paths, and controller exceptions clear the latch and isolate
 * bits so the EC resumes its own curve. A static _active instance and a static recovery timer
 * coordinate sessions across the process; if no table backend can be selected, the curve is parked
 * and retried every minute.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CalleVel.Hardware;

/// <summary>
/// 无界风扇曲线控制：通过 EC 原生风扇曲线表（table 后端）下发自定义曲线，并持续心跳校验。
///
/// 安全底线：
///   - 连续读不到 CPU 温度、温度 ≥ 95℃、控制器异常 ⇒ 立即停写，清锁存+隔离，让 EC 收回自动控制；
///   - 直写（direct）后端已删除，table 初始化失败不回退直写。
/// </summary>
internal sealed class WujieFanEcController : IDisposable
{
    // 40 ms 循环：温度按 500 ms 采样，曲线表只在变化/心跳漂移时重写
    private const int WriteIntervalMs = 40;
    /// <summary>
    /// 500 ms sampling with 6 tolerated consecutive failures gives about 3 s of unreadable
    /// temperature before the session stops.
    /// </summary>
    private const int TableTempSampleMs = 500;
    private const int TableTempFailSamples = 6;
    /// <summary>
    /// After 3 consecutive failed table writes, the wait before the next attempt grows from 5 s to
    /// 30 s.
    /// </summary>
    private const int TableWriteFailLimit = 3;
    private const int TableWriteRetryMs = 5000;
    private const int TableWriteRetrySlowMs = 30000;
    /// <summary>
    /// After 5 consecutive heartbeat drifts, the heartbeat interval is stretched to 30 s.
    /// </summary>
    private const int TableContentionLimit = 5;
    private const int TableContentionHeartbeatMs = 30000;

    // ── table 后端（EC 原生风扇曲线表）───────────────────────────────────────
    //
    // 地址映射：
    //   0x0F00..0x0F0F / 0x0F10..0x0F1F：主扇升温/降温阈值（降温阈值 = min(本档-1, 上一档)）
    //   0x0F30..0x0F3F / 0x0F40..0x0F4F：副扇升温/降温阈值
    //   0x0F20..0x0F2F：主扇占空比表（16 槽，raw 0..200 = 0..100%）
    //   0x0F50..0x0F5C：副扇占空比表（13 槽）
    //   0x0F5D..0x0F5F：最大占空比（不低于 160）
    //   0x07C5 bit7(0x80)：主/副扇曲线隔离 | 0x07C6 bit2(0x04)：EC 锁存下发
    //   0x0706：自定义模式（0x41 置位 / 0x40 复位）
    //
    // 下发时序：阈值 → 占空比表 → 最大占空比 → 隔离位 → 锁存清零 → 置 0x04（等 50ms）→ 回读确认
    private int _tableLatchBase;      // 0x07C6 基线（读-改-写：保留其他位）
    private int _tableIsolateBase;    // 0x07C5 基线（bit7 = 主/副扇曲线隔离）
    /// <summary>
    /// Set only after a table write succeeds. Stop uses it to decide whether to release the table,
    /// and ReleaseTable skips EC I/O while it is false unless forced.
    /// </summary>
    private bool _tableActive;

    // 曲线下发签名：曲线没变就不重写
    private int _tableSignature;

    // 停转握手：主扇首档 duty=0 时，温度已越过第 2 个阈值仍可能停在 0 档 ⇒
    // 重新提交整表并握手唤醒（0x07A3 bit6）；最多 4 次，15s 冷却，
    // 温度回落到第 2 个阈值以下时计数清零。
    private int _zeroSlotRetries;
    /// <summary>
    /// Tick of the last zero-slot resubmission, which enforces the 15 s spacing between
    /// resubmissions.
    /// </summary>
    private long _lastZeroSlotTick;

    // 表后端状态节流/心跳
    private int _tableLastRaw1 = -1;
    private int _tableLastRaw2 = -1;
    /// <summary>
    /// Raw duty tables (16 and 13 bytes) from the last successful write. While they are still
    /// empty, TableContentDrift reports no drift and the zero-slot check cannot fire.
    /// </summary>
    private byte[] _tableCpuDuty = Array.Empty<byte>();
    private byte[] _tableGpuDuty = Array.Empty<byte>();
    /// <summary>
    /// Start sets this to the start time, so the first new sample comes 500 ms later; earlier ticks
    /// reuse the start-up reading.
    /// </summary>
    private long _tableTempSampleTick;
    /// <summary>
    /// Heartbeat interval is measured from this tick, which is updated by every curve write and
    /// every heartbeat check.
    /// </summary>
    private long _tableLastWriteTick;
    private int _tableHeartbeatMs = 10_000;   // 争用检测到时放慢，不跟着加码狂写
    private int _tableContentionCount;
    /// <summary>
    /// Consecutive failed writes; cleared by any successful write and after a curve-change write.
    /// </summary>
    private int _tableWriteFailCount;
    /// <summary>
    /// While the current tick is below this value, ApplyTable returns false without touching the
    /// EC; 0 means no backoff.
    /// </summary>
    private long _tableRetryNotBeforeTick;

    // 低温交接状态（启动时复位）
    private bool _lowTempHandoff;
    internal const int HandoffResumeTemperatureC = 48;
    internal const int MinimumOperatingTemperatureC = 0;

    /// <summary>
    /// Created disarmed; Start arms it at 40 ms and Stop disarms it.
    /// </summary>
    private readonly Timer _timer;
    private int _tickBusy;             // 1 = 上一次 Tick 仍在执行
    /// <summary>
    /// Process-wide current session. Start replaces it, and Stop clears it only if it still points
    /// at the stopping instance.
    /// </summary>
    private static WujieFanEcController? _active;
    /// <summary>
    /// Compared together with _active being non-null, so a stopped session is never reused even
    /// when this string still matches.
    /// </summary>
    private static string _activeSignature = "";

    // ── EC 通道恢复 ──
    // Start 因没有可用 EC 通道失败时，把这次要下发的曲线挂起，
    // 每 60 秒检查一次通道，恢复后按挂起的曲线重新接管；最多 30 次。
    private static readonly object RecoveryGate = new();
    /// <summary>
    /// Curve parked by ArmChannelRecovery; null means no recovery is pending. RecoveryGate guards
    /// it together with the timer and the attempt count.
    /// </summary>
    private static PendingStart? _pendingStart;
    private static Timer? _recoveryTimer;
    private static int _recoveryAttempts;
    /// <summary>
    /// 60 s times 30 attempts caps recovery at about 30 minutes, which is the minute count printed
    /// in the give-up log.
    /// </summary>
    private const int RecoveryIntervalMs = 60000;
    private const int RecoveryAttemptLimit = 30;

    /// <summary>曲线签名（CPU+GPU 曲线 + 联动标志），相同则可复用现有会话</summary>
    private static string BuildSignature(byte[] cpuTemps, int[] cpuDuties, bool independent,
        byte[]? gpuTemps, int[]? gpuDuties)
    {
        // Example: temps {40,50}, duties {20,60}, not independent, no GPU arrays gives
        // "40,50|20,60|0||". An equal string lets Start return early with the running session
        // untouched.
        return string.Join(",", cpuTemps) + "|" + string.Join(",", cpuDuties) + "|" +
               (independent ? "1" : "0") + "|" +
               (gpuTemps != null ? string.Join(",", gpuTemps) : "") + "|" +
               (gpuDuties != null ? string.Join(",", gpuDuties) : "");
    }
    private ControlBackend _backend = ControlBackend.Unavailable;   // 启动时由 SelectBackend 确定

    /// <summary>
    /// Number of leading points before the 255 terminator, never below 1; ResolveDuty and
    /// FillDuties use these counts as curve lengths.
    /// </summary>
    private int _validCpu, _validGpu;
    private bool _independent;
    private bool _running;
    internal string LastDetail { get; private set; } = "";

    /// <summary>
    /// Guards the curve arrays, _running and the table state shared by Start, Stop, ApplyTable and
    /// timer ticks.
    /// </summary>
    private readonly object _gate = new();
    private byte[] _cpuTemps = Array.Empty<byte>();
    private int[] _cpuDuties = Array.Empty<int>();   // %，0..100
    private byte[] _gpuTemps = Array.Empty<byte>();
    private int[] _gpuDuties = Array.Empty<int>();
    private int _tempFailTicks;        // 连续读温度失败计数
    /// <summary>
    /// True once 0x41 was written to the custom-mode register; Stop writes 0x40 and clears it.
    /// </summary>
    private bool _customModeSet;
    /// <summary>
    /// Time of the last stall handshake; TryWakeFan keeps handshakes at least 5 s apart.
    /// </summary>
    private long _lastHandshakeTick;
    private long _lastSampleTick;
    /// <summary>
    /// Last good CPU reading; reused between 500 ms samples and kept when a sample fails.
    /// </summary>
    private int _lastTempC = -1;
    /// <summary>
    /// Last logged target. For independent control it packs both fans as cpu*1000+gpu, e.g. 40% and
    /// 35% become 40035.
    /// </summary>
    private int _lastTargetPercent = -1;

    internal WujieFanEcController()
    {
        // Nothing runs until Start arms the timer.
        _timer = new Timer(OnTick, null, Timeout.Infinite, Timeout.Infinite);
    }

    internal bool Running => _running;

    internal static byte[] DefaultTemperatures() => (byte[])Hardware.FanCurve.FanCurveDefaults.WujieCpuTemperatures.Clone();
    internal static byte[] DefaultGpuTemperatures() => (byte[])Hardware.FanCurve.FanCurveDefaults.WujieGpuTemperatures.Clone();

    /// <summary>
    /// Returns true when an identical curve is already running or after the timer is armed. Checks
    /// run in this order: platform, non-empty CPU curve, signature reuse, channel selection,
    /// readable temperature within 0..120, backend selection.
    /// </summary>
    internal bool Start(byte[] cpuTemps, int[] cpuDuties, bool independent,
        byte[]? gpuTemps, int[]? gpuDuties, out string detail)
    {
        if (!WujieFanEc.IsWujiePlatform())
        {
            detail = "不是无界机型";
            return false;
        }
        if (cpuTemps == null || cpuDuties == null || cpuTemps.Length == 0 || cpuDuties.Length == 0)
        {
            detail = "CPU 曲线数据为空";
            return false;
        }
        // 无界只有一套联动曲线 ⇒ 强制同步
        independent = false;
        // The independent flag is forced to false before signing, so requests that differ only in
        // that flag produce the same signature.
        var sig = BuildSignature(cpuTemps, cpuDuties, independent, gpuTemps, gpuDuties);
        if (_active != null && _activeSignature == sig)
        {
            detail = "已接管（复用现有会话）";
            return true;   // 签名相同 ⇒ 复用现有会话
        }

        // 两个 EC 通道都不可用时先尝试自动安装驱动
        if (!AcpiDriverEc.IsAvailable() && !I2ecInpOut.IsAvailable)
        {
            // A driver install is tried only when neither the ACPI driver channel nor InpOut is
            // available. Its result is only logged; EcIo.TrySelect below decides whether to
            // continue.
            var installResult = InpOutDriverInstaller.TryEnsureInstalled(out var installError) ? "已安装" : installError;
            Logger.WriteLine("[fan] 无界 EC 曲线：驱动自动安装结果=" + installResult);
        }

        if (!EcIo.TrySelect(out var selectDetail))
        {
            detail = "无可用 EC 通道（" + selectDetail + "）";
            return false;
        }

        // CPU 温度读数：启动时必须读到有效值
        if (!EcIo.TryReadByte(WujieFanEc.RegisterCpuTemp, out int startTempC, out var tempDetail) ||
            startTempC < 0 || startTempC > 120)
        {
            // A failed read or a value outside 0..120 aborts before any EC write.
            detail = $"读取 CPU 温度失败（0x043E，{EcIo.Detail}）：{tempDetail}";
            return false;
        }
        Logger.WriteLine($"[fan] 无界 EC 通道：{EcIo.Detail} · 当前 {startTempC}℃");

        SelectBackend(out var chosenBackend, out var tableLatchBase, out var tableIsolateBase,
            out var backendDetail);
        if (chosenBackend == ControlBackend.Unavailable)
        {
            // table 初始化失败不回退 direct 直写；挂起曲线，等通道恢复后重试
            Logger.WriteErrorIfChanged("wujie-fan-unavailable", $"[fan] 无界 EC 曲线：未启用（{backendDetail}）");
            // Recovery is armed only on this path; the channel-selection and temperature failures
            // above return without parking the curve.
            ArmChannelRecovery(cpuTemps, cpuDuties, independent, gpuTemps, gpuDuties);
            detail = backendDetail;
            return false;
        }

        // 先停掉旧会话（交还 EC），曲线表由新会话的首个 Tick 写入
        StopActive("被新的曲线控制器替换");

        // The previous session was stopped just before this, which also cancels parked recovery.
        // All state is reset under _gate before the timer is armed, so the first tick sees a
        // complete session.
        lock (_gate)
        {
            _independent = independent;
            _cpuTemps = (byte[])cpuTemps.Clone();
            _cpuDuties = (int[])cpuDuties.Clone();
            _validCpu = CountValidPoints(_cpuTemps, _cpuDuties);
            if (independent)
            {
                _gpuTemps = (byte[])(gpuTemps ?? DefaultGpuTemperatures()).Clone();
                _gpuDuties = (int[])(gpuDuties ?? cpuDuties).Clone();
                _validGpu = CountValidPoints(_gpuTemps, _gpuDuties);
            }
            else
            {
                // Because independent was forced to false, the secondary-fan curve here is a copy
                // of the CPU curve with the same valid-point count.
                _gpuTemps = (byte[])_cpuTemps.Clone();
                _gpuDuties = (int[])_cpuDuties.Clone();
                _validGpu = _validCpu;
            }
            _tempFailTicks = 0;
            _lastTempC = startTempC;
            _lastSampleTick = Environment.TickCount64;
            _lastTargetPercent = -1;

            _backend = chosenBackend;
            _tableLatchBase = tableLatchBase;
            _tableIsolateBase = tableIsolateBase;
            // The table is not written here. The first tick finds the curve hash different from
            // the stored _tableSignature and calls ApplyTable.
            _tableActive = false;
            _tableLastRaw1 = -1;
            _tableLastRaw2 = -1;
            _tableTempSampleTick = Environment.TickCount64;
            _tableLastWriteTick = Environment.TickCount64;
            _tableHeartbeatMs = 10000;
            _tableContentionCount = 0;
            _tableWriteFailCount = 0;
            _lowTempHandoff = false;
            _running = true;
            _active = this;
            _timer.Change(WriteIntervalMs, WriteIntervalMs);
        }
        // Success cancels any parked recovery. The signature is recorded afterwards, so a later
        // identical Start reuses this session.
        ClearChannelRecovery("已重新接管");
        _activeSignature = sig;
        detail = $"已启动（{EcIo.Detail} · {backendDetail} · " +
                 $"{(independent ? "独立控制" : "同步控制")} · CPU {_validCpu} 点 / GPU {_validGpu} 点 · 当前 {startTempC}℃）";
        Logger.WriteLine($"[fan] 无界 EC 曲线启动：{detail}");
        return true;
    }

    /// <summary>
    /// Replaces any parked curve with copies of the new arrays (null GPU arrays become empty) and
    /// restarts the attempt count. The ??= keeps a single timer, whose first retry fires 60 s
    /// later.
    /// </summary>
    private static void ArmChannelRecovery(byte[] cpuTemps, int[] cpuDuties, bool independent,
        byte[]? gpuTemps, int[]? gpuDuties)
    {
        lock (RecoveryGate)
        {
            _pendingStart = new PendingStart
            {
                CpuTemps = (byte[])cpuTemps.Clone(),
                CpuDuties = (int[])cpuDuties.Clone(),
                Independent = independent,
                GpuTemps = gpuTemps != null ? (byte[])gpuTemps.Clone() : Array.Empty<byte>(),
                GpuDuties = gpuDuties != null ? (int[])gpuDuties.Clone() : Array.Empty<int>(),
            };
            _recoveryAttempts = 0;
            _recoveryTimer ??= new Timer(_ => RetryChannelRecovery(), null, RecoveryIntervalMs, RecoveryIntervalMs);
        }
    }

    private static void ClearChannelRecovery(string reason)
    {
        lock (RecoveryGate)
        {
            // Nothing parked and no timer: return without logging.
            if (_pendingStart == null && _recoveryTimer == null)
                return;
            _pendingStart = null;
            _recoveryTimer?.Dispose();
            _recoveryTimer = null;
            Logger.WriteLine($"[fan] 无界 EC 曲线：取消通道恢复重试（{reason}）");
        }
    }

    /// <summary>
    /// Each timer callback counts one attempt. After 30 attempts, or when nothing is parked, the
    /// timer is disposed. While neither channel exists it runs the ACPI installer once per attempt.
    /// Once a channel is present it unparks the curve and disposes the timer under the lock. It
    /// then calls Start outside the lock, because Start takes RecoveryGate itself through
    /// ClearChannelRecovery or ArmChannelRecovery.
    /// </summary>
    private static void RetryChannelRecovery()
    {
        PendingStart? pending;
        lock (RecoveryGate)
        {
            pending = _pendingStart;
            if (pending == null || ++_recoveryAttempts > RecoveryAttemptLimit)
            {
                _pendingStart = null;
                _recoveryTimer?.Dispose();
                _recoveryTimer = null;
                if (pending != null)
                    Logger.WriteError($"[fan] 无界 EC 曲线：EC 通道 {RecoveryAttemptLimit} 分钟仍未恢复 ⇒ 停止自动重试");
                return;
            }
            if (!AcpiDriverEc.IsAvailable() && !I2ecInpOut.IsAvailable)
            {
                AcpiDriverInstaller.EnsureInstalled(false, out _);
                if (!AcpiDriverEc.IsAvailable() && !I2ecInpOut.IsAvailable)
                    return;
            }
            _pendingStart = null;
            _recoveryTimer?.Dispose();
            _recoveryTimer = null;
        }
        // A fresh controller: if its Start fails at backend selection again, ArmChannelRecovery
        // parks the curve with a new timer and a reset count.
        var controller = new WujieFanEcController();
        var ok = controller.Start(pending.CpuTemps, pending.CpuDuties, pending.Independent,
            pending.GpuTemps, pending.GpuDuties, out var startDetail);
        Logger.WriteLine($"[fan] 无界 EC 曲线：EC 通道恢复 ⇒ 按上次下发重新接管「{(ok ? "成功" : "仍失败")}」（{startDetail}）");
    }

    /// <summary>
    /// Only the table backend can be chosen. A configured "direct" or "duty" is logged and then
    /// ignored, and unknown values are logged. The latch and isolate registers are read once, and
    /// bits 0x04 and 0x80 are stripped to form the baselines so later writes keep the other bits;
    /// e.g. a latch read of 0x86 gives a base of 0x82.
    /// </summary>
    private static void SelectBackend(out ControlBackend backend, out int latchBase, out int isolateBase,
        out string backendDetail)
    {
        backend = ControlBackend.Unavailable;
        latchBase = 0;
        isolateBase = 0;
        var configured = (AppConfig.GetString("wujie_fan_backend", null) ?? "").Trim();
        if (configured.Equals("direct", StringComparison.OrdinalIgnoreCase) ||
            configured.Equals("duty", StringComparison.OrdinalIgnoreCase))
        {
            Logger.WriteError($"[fan] 无界 EC：wujie_fan_backend={configured} 是已删除的直写后端，按 table 执行");
        }
        // A default Active value means EcIo has no selected channel.
        if (EcIo.Active == default)
        {
            backendDetail = "曲线未启用（没有可用 EC 通道）";
            Logger.WriteError($"[fan] 无界 EC：写表通道不可用 ⇒ {backendDetail}，风扇交还 EC 原生曲线");
            return;
        }
        if (configured.Length > 0 &&
            !configured.Equals("table", StringComparison.OrdinalIgnoreCase) &&
            !configured.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            Logger.WriteError($"[fan] 无界 EC：未知 wujie_fan_backend={configured} ⇒ 按默认策略尝试 table");
        }
        if (!EcIo.TryReadByte(WujieFanEc.RegisterFanTableLatch, out int latchRaw, out var latchError))
        {
            backendDetail = $"曲线未启用（table 初始化失败：读 0x07C6 失败 {latchError}；⛔ 不回退 direct 直写）";
            Logger.WriteError($"[fan] 无界 EC：table 初始化失败 ⇒ {latchError}，风扇交还 EC 原生曲线");
            return;
        }
        if (!EcIo.TryReadByte(WujieFanEc.RegisterFanIsolate, out int isolateRaw, out var isolateError))
        {
            backendDetail = $"曲线未启用（table 初始化失败：读 0x07C5 失败 {isolateError}；⛔ 不回退 direct 直写）";
            Logger.WriteError($"[fan] 无界 EC：table 初始化失败 ⇒ {isolateError}，风扇交还 EC 原生曲线");
            return;
        }
        latchBase = latchRaw & ~0x04;
        isolateBase = isolateRaw & ~0x80;
        backend = ControlBackend.Table;
        backendDetail = $"table 后端（0x0F20/0x0F50 前 8 字节 + 0x07C6 写 0x04 锁存 + 0x07C5 bit7 隔离；latch_base=0x{latchBase:X2} isolate_base=0x{isolateBase:X2}）";
        // The self-check result is only logged; it does not change the chosen backend.
        var selfCheckOk = RunTableSelfCheck(out var selfCheckDetail);
        Logger.WriteLine($"[fan] 无界 EC：选择 table 后端优先（latch_base=0x{latchBase:X2} isolate_base=0x{isolateBase:X2}；目标不变时稳态零写入，10s 心跳校验） · 计划自检={selfCheckOk}（{selfCheckDetail}）");
    }

    /// <summary>
    /// Leaves custom mode first (0x40). Then, under _gate, it clears _running and disarms the timer
    /// so any tick already queued exits early. Table release, logging and clearing _active happen
    /// outside the lock. An empty reason keeps the previous LastDetail. A second call does no EC
    /// writes and logs nothing.
    /// </summary>
    internal void Stop(string reason)
    {
        if (_customModeSet)
        {
            EcIo.TryWriteByte(WujieFanEc.RegisterCustomMode, 0x40, out _);
            _customModeSet = false;
        }
        bool wasRunning, releaseTable;
        lock (_gate)
        {
            wasRunning = _running;
            releaseTable = _backend == ControlBackend.Table && _tableActive;
            _running = false;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            _tempFailTicks = 0;
            if (reason.Length > 0)
                LastDetail = reason;
        }
        if (releaseTable)
            ReleaseTable("停止/" + reason);
        if (wasRunning)
            Logger.WriteLine($"[fan] 无界 EC 曲线停止：{reason}（交还 EC）");
        // Clears the static only when it still refers to this instance, so stopping a replaced
        // session does not drop the new one.
        if (ReferenceEquals(_active, this))
            _active = null;
    }

    /// <summary>
    /// Stops the session and then disposes the timer, after which it cannot be re-armed.
    /// </summary>
    public void Dispose()
    {
        Stop("窗口关闭");
        _timer.Dispose();
    }

    /// <summary>
    /// Also cancels parked recovery, so an explicit stop is not undone by the recovery timer.
    /// </summary>
    internal static void StopActive(string reason)
    {
        ClearChannelRecovery(reason);
        _active?.Stop(reason);
    }

    /// <summary>
    /// Runs on the thread pool every 40 ms. _running is checked under the lock, and _tickBusy makes
    /// an overlapping callback return instead of stacking EC traffic. Any exception stops the
    /// session and hands the fans back to the EC.
    /// </summary>
    private void OnTick(object? state)
    {
        lock (_gate)
        {
            if (!_running)
                return;
        }
        if (Interlocked.Exchange(ref _tickBusy, 1) != 0)
            return;
        try
        {
            if (_backend == ControlBackend.Unavailable)
            {
                if (Logger.TryMarkChanged("wujie-fan-unavailable", "1"))
                    Logger.WriteError("[fan] 无界 EC：曲线后端未启用（table 初始化失败），已交还 EC 原生曲线；⛔ 不回退 direct");
                return;
            }
            OnTickTable();
        }
        catch (Exception ex)
        {
            // Stop records the full reason; it is then replaced by a short label.
            Stop($"控制器异常（{ex.GetType().Name}），交还 EC");
            LastDetail = "控制器异常已停止";
        }
        finally
        {
            Volatile.Write(ref _tickBusy, 0);
        }
    }

    /// <summary>心跳回读：EC 里的占空比表与上次下发不一致 ⇒ 表体被改</summary>
    private bool TableContentDrift(out string detail)
    {
        detail = "";
        // Nothing has been written yet, so there is nothing to compare.
        if (_tableCpuDuty.Length < 16 || _tableGpuDuty.Length < 13)
            return false;
        for (var i = 0; i < 16; i++)
        {
            if (ReadEc(WujieFanEc.RegisterFanTableFan1 + i, out var value) && value != _tableCpuDuty[i])
            {
                detail = $"表1[{i}]=0x{value:X2}≠0x{_tableCpuDuty[i]:X2}";
                return true;
            }
        }
        for (var i = 0; i < 13; i++)
        {
            if (ReadEc(WujieFanEc.RegisterFanTableFan2 + i, out var value) && value != _tableGpuDuty[i])
            {
                detail = $"表2[{i}]=0x{value:X2}≠0x{_tableGpuDuty[i]:X2}";
                return true;
            }
        }
        return false;
    }

    private void OnTickTable()
    {
        var now = Environment.TickCount64;
        var cpuTemp = _lastTempC;
        if (now - _tableTempSampleTick >= TableTempSampleMs)
        {
            _tableTempSampleTick = now;
            // A failed or out-of-range sample leaves cpuTemp at the previous reading.
            if (!ReadEc(WujieFanEc.RegisterCpuTemp, out var sample) || sample < 0 || sample > 120)
            {
                _tempFailTicks++;
                // 6 consecutive failed samples at 500 ms is about 3 s.
                if (_tempFailTicks >= TableTempFailSamples)
                {
                    Stop("连续读 CPU 温度失败（table，约 3 秒），交还 EC");
                    LastDetail = "I/O 失败已停止";
                    return;
                }
            }
            else
            {
                _tempFailTicks = 0;
                cpuTemp = sample;
                _lastTempC = sample;
            }
        }
        if (cpuTemp < 0)
            return;
        // At 95 ℃ or above, Stop releases the table so the EC takes over.
        if (cpuTemp >= 95)
        {
            Stop($"温度 {cpuTemp}℃ ≥ 95℃，交还 EC 自动控速");
            LastDetail = "温度过高已交还 EC";
            return;
        }

        // At 85 ℃ or above the target is 100%; otherwise it is interpolated from the curve. These
        // percentages and raw values feed only the target log line; the EC runs from the whole
        // written table.
        var cpuPercent = cpuTemp >= 85 ? 100 : ResolveDuty(_cpuTemps, _cpuDuties, _validCpu, cpuTemp);
        var gpuTemp = cpuTemp;
        // The secondary temperature at 0x044F is read only for independent control and accepted
        // within 1..120; otherwise the CPU reading is used.
        if (_independent && ReadEc(0x044F, out var gpuSample) && gpuSample > 0 && gpuSample <= 120)
            gpuTemp = gpuSample;
        var gpuPercent = gpuTemp >= 85 ? 100 : ResolveDuty(_gpuTemps, _gpuDuties, _validGpu, gpuTemp);
        // A 5% floor means raw is at least 10; raw is percent times 2 clamped to 1..200, e.g. 37%
        // becomes 74.
        if (cpuPercent < 5)
            cpuPercent = 5;
        if (gpuPercent < 5)
            gpuPercent = 5;
        var cpuRaw = Math.Max(1, Math.Min(200, (int)Math.Round(cpuPercent * 2d)));
        var gpuRaw = Math.Max(1, Math.Min(200, (int)Math.Round(gpuPercent * 2d)));

        // Compares against the hash of the last successfully written curve. If the write fails,
        // the stored hash is not updated, so the next tick tries again subject to ApplyTable's
        // backoff.
        if (BuildCurveSignature() != _tableSignature)
        {
            if (!ApplyTable("曲线变化"))
                return;
            _tableSignature = BuildCurveSignature();
            _tableLastWriteTick = now;
            _tableContentionCount = 0;
            _tableWriteFailCount = 0;
            var target = _independent ? cpuPercent * 1000 + gpuPercent : cpuPercent;
            if (target != _lastTargetPercent)
            {
                _lastTargetPercent = target;
                Logger.WriteLineIfChanged("wujie-fan-target",
                    $"[fan] 无界 table：{cpuTemp}℃ → CPU {cpuPercent}% (raw={cpuRaw}) · 副扇 {gpuPercent}% (raw={gpuRaw}) · {(_independent ? "独立" : "同步")}（0x0F20/0x0F50 曲线表 + 0x07C6 锁存）");
            }
        }
        else if (now - _tableLastWriteTick >= _tableHeartbeatMs)
        {
            // The heartbeat restarts even when the check finds nothing, so readback happens once
            // per interval.
            _tableLastWriteTick = now;
            if (TableContentDrift(out var drift))
            {
                // Counts consecutive drifts. A clean readback resets the count, but the 30 s
                // interval stays until the next Start.
                _tableContentionCount++;
                if (!ApplyTable("心跳漂移重锁"))
                    return;
                if (_tableContentionCount >= TableContentionLimit)
                {
                    _tableHeartbeatMs = TableContentionHeartbeatMs;
                    Logger.WriteError($"[fan] 无界 table：心跳连续 {_tableContentionCount} 次发现表体被改（{drift}）⇒ 疑似别的程序争用 EC；重锁间隔放慢到 30s（⛔ 不跟着加码狂写）");
                }
                else
                {
                    Logger.WriteLine($"[fan] 无界 table：心跳发现表体被改（{drift}）⇒ 重锁一次");
                }
            }
            else
            {
                _tableContentionCount = 0;
            }
        }

        // Falling below the second threshold restores the full budget of 4 resubmissions.
        if (_cpuTemps.Length > 1 && cpuTemp < _cpuTemps[1])
            _zeroSlotRetries = 0;
        // Resubmits when all of these hold: the written main table has raw 0 in the first slot,
        // the temperature is at or above the second threshold, fewer than 4 tries have been made,
        // and 15 s have passed. Example: temps {40,50,…} with duty 0 in slot 0 at 52 ℃ triggers a
        // resubmit.
        if (_tableCpuDuty.Length == 16 && _tableCpuDuty[0] == 0 && _cpuTemps.Length > 1 &&
            cpuTemp >= _cpuTemps[1] && _zeroSlotRetries < 4 && now - _lastZeroSlotTick >= 15000)
        {
            _zeroSlotRetries++;
            _lastZeroSlotTick = now;
            if (ApplyTable("回差落 0 档重新提交"))
            {
                Logger.WriteLineIfChanged("wujie-fan-zero-slot",
                    $"[fan] 无界 table：{cpuTemp}℃ 已过首档（{_cpuTemps[0]}℃→{_cpuTemps[1]}℃）⇒ 重新提交整表 + 握手，避免停在 0 档");
                // The handshake runs only after a successful resubmit and uses slot 1 of the main
                // table for both fans.
                TryWakeFan(TableDutyAt(1), TableDutyAt(1));
            }
        }
    }

    /// <summary>
    /// Runs at most once per 5 s and writes the given duties (clamped to a byte) into slot 1 of
    /// both tables. It then sets bit 6 of 0x07A3 by read-modify-write; if the read fails, 0 is the
    /// base, so only bit 6 is written. If either duty write fails, no handshake is sent.
    /// </summary>
    private void TryWakeFan(int duty1, int duty2)
    {
        if (Environment.TickCount64 - _lastHandshakeTick < 5000)
            return;
        _lastHandshakeTick = Environment.TickCount64;
        if (!EcIo.TryWriteByte(0x0F21, (byte)Math.Clamp(duty1, 0, 255), out _) ||
            !EcIo.TryWriteByte(0x0F51, (byte)Math.Clamp(duty2, 0, 255), out _))
            return;
        var handshake = EcIo.TryReadByte(0x07A3, out int current, out _) ? current : 0;
        EcIo.TryWriteByte(0x07A3, (byte)(handshake | 0x40), out _);
        Logger.WriteLine($"[fan] 无界 EC 停转握手：Duty[1]={duty1}/{duty2} → 置 0x07A3 bit6（等转速起转确认）");
    }

    /// <summary>
    /// Returns 0 before the first write; the index is clamped into the table, e.g. 20 maps to 15.
    /// </summary>
    private int TableDutyAt(int index)
    {
        if (_tableCpuDuty.Length == 0)
            return 0;
        return _tableCpuDuty[Math.Clamp(index, 0, _tableCpuDuty.Length - 1)];
    }

    /// <summary>
    /// Main thresholds go to 0x0F00 (up) and 0x0F10 (down), secondary ones to 0x0F30 and 0x0F40: 64
    /// steps when both arrays hold at least 16 entries. A shorter array contributes nothing.
    /// </summary>
    private static List<EcWriteStep> BuildThresholdPlan(byte[] cpuTemps, byte[] gpuTemps)
    {
        var steps = new List<EcWriteStep>(64);
        AppendThreshold(steps, 0x0F00, 0x0F10, cpuTemps);
        AppendThreshold(steps, 0x0F30, 0x0F40, gpuTemps);
        return steps;
    }

    /// <summary>
    /// Each up threshold is temps[i]. Each down threshold is min(temps[i]-1, temps[i-1]), floored
    /// at 0, and slot 0 uses its own value minus 1. Example: {40,45,50} gives down {39,40,45}, so a
    /// fan steps down only after cooling below the previous step.
    /// </summary>
    private static void AppendThreshold(List<EcWriteStep> list, int upBase, int downBase, byte[] temps)
    {
        if (temps == null || temps.Length < 16)
            return;
        for (var i = 0; i < 16; i++)
            list.Add(new EcWriteStep(upBase + i, temps[i], 0));
        for (var i = 0; i < 16; i++)
        {
            var belowCurrent = temps[i] > 0 ? temps[i] - 1 : 0;
            var previous = i > 0 ? temps[i - 1] : belowCurrent;
            var down = Math.Min(belowCurrent, previous);
            if (down < 0)
                down = 0;
            list.Add(new EcWriteStep(downBase + i, down, 0));
        }
    }

    /// <summary>
    /// Isolation is set when any of the first 13 slots differ, keeping the other baseline bits. The
    /// 35 steps are 16 main duties, 13 secondary duties, 3 max-duty bytes, the isolate write (20 ms
    /// wait), and the latch written to 0 then 0x04 (50 ms wait). Verification reads back isolate
    /// and latch 0x04. The latch values are written as absolute bytes.
    /// </summary>
    private static void BuildTableWritePlan(byte[] cpuDuty, byte[] gpuDuty, int latchBase, int isolateBase,
        out List<EcWriteStep> steps, out List<EcVerifyStep> verify, out bool needIsolate)
    {
        var same = true;
        for (var i = 0; i < 13; i++)
        {
            if (cpuDuty[i] != gpuDuty[i])
            {
                same = false;
                break;
            }
        }
        needIsolate = !same;
        var isolate = needIsolate ? isolateBase | 0x80 : isolateBase & ~0x80;

        steps = new List<EcWriteStep>(35);
        // The max-duty bytes never drop below 160: all-120 tables give 160, and a 200 peak gives
        // 200.
        var maxDuty = 160;
        for (var i = 0; i < 16; i++)
        {
            var duty = Math.Clamp((int)cpuDuty[i], 0, 200);
            maxDuty = Math.Max(maxDuty, duty);
            steps.Add(new EcWriteStep(WujieFanEc.RegisterFanTableFan1 + i, duty, 0));
        }
        for (var i = 0; i < 13; i++)
        {
            var duty = Math.Clamp((int)gpuDuty[i], 0, 200);
            maxDuty = Math.Max(maxDuty, duty);
            steps.Add(new EcWriteStep(WujieFanEc.RegisterFanTableFan2 + i, duty, 0));
        }
        steps.Add(new EcWriteStep(0x0F5D, maxDuty, 0));
        steps.Add(new EcWriteStep(0x0F5E, maxDuty, 0));
        steps.Add(new EcWriteStep(0x0F5F, maxDuty, 0));
        steps.Add(new EcWriteStep(WujieFanEc.RegisterFanIsolate, isolate, 20));
        steps.Add(new EcWriteStep(WujieFanEc.RegisterFanTableLatch, 0, 0));
        steps.Add(new EcWriteStep(WujieFanEc.RegisterFanTableLatch, 0x04, 50));
        verify = new List<EcVerifyStep> { new EcVerifyStep(WujieFanEc.RegisterFanIsolate, isolate), new EcVerifyStep(WujieFanEc.RegisterFanTableLatch, 0x04) };
    }

    /// <summary>不碰 EC，只校验写表计划的形状与关键字节</summary>
    internal static bool RunTableSelfCheck(out string detail)
    {
        // Builds plans from synthetic tables and checks counts, addresses and values without EC
        // I/O; any exception ends up in detail.
        try
        {
            int tableLength = 16, heartbeatMs = 10000, driftSamples = 8, latchPulseMs = 50, hysteresisC = 3;
            if (tableLength != 16 || heartbeatMs != 10000 || driftSamples != 8 || latchPulseMs != 50 ||
                HandoffResumeTemperatureC != hysteresisC)
            {
                detail = "常量与设计不一致（table 长度/心跳/漂移/脉冲/回差）";
                return false;
            }

            // Ramps of i*10 and i*12 differ from slot 1 on, so isolation is expected. The max duty
            // is max(150,144,160) = 160.
            var cpu = new byte[16];
            var gpu = new byte[13];
            for (var i = 0; i < cpu.Length; i++)
                cpu[i] = (byte)(i * 10);
            for (var i = 0; i < gpu.Length; i++)
                gpu[i] = (byte)(i * 12);
            BuildTableWritePlan(cpu, gpu, 0, 0, out var steps, out var verify, out var isolate);
            if (!isolate || steps.Count != 35 || verify.Count != 2)
            {
                detail = $"计划形状不对：steps={steps.Count} verify={verify.Count} isolate={isolate}";
                return false;
            }

            var maxDuty = Math.Max(Math.Max((int)cpu[cpu.Length - 1], gpu[gpu.Length - 1]), 160);
            // Expected layout: indices 0..15 main, 16..28 secondary, 29..31 max duty, 32 isolate,
            // 33..34 latch.
            if (steps[0].Address != WujieFanEc.RegisterFanTableFan1 || steps[0].Value != cpu[0] ||
                steps[15].Address != 0x0F2F || steps[7].Value != cpu[7])
            {
                detail = "主扇占空比表计划不对";
                return false;
            }

            const int gpuLast = 28;
            if (steps[16].Address != WujieFanEc.RegisterFanTableFan2 || steps[16].Value != gpu[0] ||
                steps[gpuLast].Address != 0x0F5C || steps[gpuLast].Value != gpu[gpu.Length - 1])
            {
                detail = "副扇占空比表计划不对（应为 13 槽）";
                return false;
            }

            const int maxIndex = 29;
            if (steps[maxIndex].Address != 0x0F5D || steps[maxIndex].Value != maxDuty ||
                steps[maxIndex + 1].Address != 0x0F5E || steps[maxIndex + 1].Value != maxDuty ||
                steps[maxIndex + 2].Address != 0x0F5F || steps[maxIndex + 2].Value != maxDuty)
            {
                detail = "最大占空比阈值/表控制器计划不对";
                return false;
            }

            if (steps[32].Address != WujieFanEc.RegisterFanIsolate || steps[32].Value != 0x80)
            {
                detail = "副扇隔离位置位计划不对";
                return false;
            }

            if (steps[33].Address != WujieFanEc.RegisterFanTableLatch || steps[33].Value != 0 ||
                steps[34].Address != WujieFanEc.RegisterFanTableLatch || steps[34].Value != 0x04 || steps[34].DelayAfterMs != 50)
            {
                detail = "锁存脉冲计划不对（应先 &~0x40 → 50ms → |0x40）";
                return false;
            }

            // Identical all-120 tables with isolate base 16 (0x10) must clear isolation and write
            // 16 at step 32, which shows the other baseline bits are kept.
            var sameCpu = new byte[16];
            var sameGpu = new byte[13];
            for (var i = 0; i < sameCpu.Length; i++)
                sameCpu[i] = 120;
            for (var i = 0; i < sameGpu.Length; i++)
                sameGpu[i] = 120;
            BuildTableWritePlan(sameCpu, sameGpu, 2, 16, out steps, out _, out var isolateSame);
            if (isolateSame || steps[32].Value != 16)
            {
                detail = "主副扇目标相同时应清 0x07C5 bit7（并保留基线其它位）";
                return false;
            }

            detail = "table 计划自检 OK（表1/2 各 8 字节 + 隔离 + 锁存 50ms 脉冲；同目标清隔离）";
            return true;
        }
        catch (Exception ex)
        {
            detail = "自检异常：" + ex.GetType().Name + " " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The main table needs 16 valid points. The secondary table uses its own curve only when
    /// independent, with at least 16 valid points that FillDuties accepts; otherwise the first 13
    /// main slots are copied. Returns false only when the main curve is incomplete.
    /// </summary>
    private bool BuildCurveDuties(out byte[] cpuDuty, out byte[] gpuDuty, out string detail)
    {
        cpuDuty = new byte[16];
        gpuDuty = new byte[13];
        detail = "";
        if (!FillDuties(_cpuTemps, _cpuDuties, _validCpu, cpuDuty))
        {
            detail = "主扇曲线不完整";
            return false;
        }
        if (_independent && _validGpu >= 16)
        {
            var gpuFull = new byte[16];
            if (FillDuties(_gpuTemps, _gpuDuties, _validGpu, gpuFull))
            {
                Array.Copy(gpuFull, gpuDuty, gpuDuty.Length);
                return true;
            }
        }
        Array.Copy(cpuDuty, gpuDuty, gpuDuty.Length);
        return true;
    }

    /// <summary>% 曲线换算成 raw（0..200），并保证单调不降</summary>
    private static bool FillDuties(byte[] temps, int[] duties, int valid, byte[] target)
    {
        // Fails when there are fewer valid points or entries than slots, or any temperature above
        // 120. Example: duties {30,25,60}% become raw {60,60,120}, since a lower step is lifted to
        // the previous one.
        if (valid < target.Length || temps.Length < target.Length || duties.Length < target.Length)
            return false;
        var previous = 0;
        for (var i = 0; i < target.Length; i++)
        {
            if (temps[i] > 120)
                return false;
            var raw = (int)Math.Round(duties[i] * 2d);
            raw = Math.Clamp(raw, 0, 200);
            if (raw < previous)
                raw = previous;
            previous = raw;
            target[i] = (byte)raw;
        }
        return true;
    }

    /// <summary>
    /// Hash starting at 17 and multiplied by 31 per element over CPU temps and duties; GPU arrays
    /// are included only for independent control. OnTickTable compares it with _tableSignature to
    /// decide whether to rewrite the table.
    /// </summary>
    private int BuildCurveSignature()
    {
        var hash = 17;
        foreach (var t in _cpuTemps)
            hash = hash * 31 + t;
        foreach (var d in _cpuDuties)
            hash = hash * 31 + d;
        if (_independent)
        {
            foreach (var t in _gpuTemps)
                hash = hash * 31 + t;
            foreach (var d in _gpuDuties)
                hash = hash * 31 + d;
        }
        return hash;
    }

    /// <summary>
    /// Log text only: the first, second and last raw duty.
    /// </summary>
    private static string TableSummary(byte[] duty)
    {
        if (duty.Length == 0)
            return "空表";
        var second = duty.Length > 1 ? duty[1] : duty[0];
        return $"首档 raw={duty[0]} 次档 raw={second} 末档 raw={duty[duty.Length - 1]}";
    }

    /// <summary>
    /// Everything runs under _gate. It returns false without EC writes when stopped, inside the
    /// backoff window, or when the curve is invalid. Threshold steps are prepended, so the write
    /// order is thresholds, duties, max duty, isolate, latch. Custom mode is written once per
    /// session before the first table write; a failure there is logged but does not block the
    /// write.
    /// </summary>
    private bool ApplyTable(string reason)
    {
        lock (_gate)
        {
            if (!_running)
                return false;
            if (Environment.TickCount64 < _tableRetryNotBeforeTick)
                return false;
            if (!BuildCurveDuties(out var cpuDuty, out var gpuDuty, out var curveError))
            {
                Logger.WriteError($"[fan] 无界 table：曲线无效，本次不下发（{reason}）：{curveError}");
                return false;
            }
            BuildTableWritePlan(cpuDuty, gpuDuty, _tableLatchBase, _tableIsolateBase,
                out var steps, out var verify, out var isolate);
            steps.InsertRange(0, BuildThresholdPlan(_cpuTemps, _gpuTemps));

            if (!_customModeSet)
            {
                _customModeSet = EcIo.TryWriteByte(WujieFanEc.RegisterCustomMode, 0x41, out var modeError);
                Logger.WriteLine("[fan] 无界 EC 自定义模式：" + (_customModeSet ? "已置位（0x41）" : "置位失败：" + modeError));
            }

            if (!EcIo.TryWriteSequence(steps, verify, out var writeError))
            {
                // Failures accumulate; from the third consecutive failure on, the delay is 30 s.
                _tableWriteFailCount++;
                var slow = _tableWriteFailCount >= TableWriteFailLimit;
                _tableRetryNotBeforeTick = Environment.TickCount64 + (slow ? TableWriteRetrySlowMs : TableWriteRetryMs);
                Logger.WriteError($"[fan] 无界 table：写表失败（{reason}）：{writeError} ⇒ 第 {_tableWriteFailCount} 次，" +
                                  (slow ? "30s" : "5s") + " 后重试" +
                                  (slow ? "；连续失败已达上限，暂停下发（⛔ 不回退 direct 直写，EC 继续按原生曲线/旧表跑）" : "（⛔ 不回退 direct 直写）"));
                return false;
            }

            _tableActive = true;
            _tableWriteFailCount = 0;
            _tableRetryNotBeforeTick = 0;
            // The saved tables feed the drift check and the zero-slot check.
            _tableCpuDuty = cpuDuty;
            _tableGpuDuty = gpuDuty;
            Logger.WriteLineIfChanged("wujie-fan-table",
                $"[fan] 无界 table：已写曲线表+锁存（{reason} · {TableSummary(cpuDuty)} · 隔离={(isolate ? "置" : "清")} · 回读确认 ok）");
            return true;
        }
    }

    /// <summary>清锁存+隔离，交还 EC 原生曲线；失败时 20ms 后再试一次</summary>
    private bool ReleaseTable(string reason, bool force = false)
    {
        // No EC I/O unless a table is active or force is set.
        if (!_tableActive && !force)
            return true;
        // Clears latch bit 0x04 and isolate bit 0x80 while keeping the baseline bits, and verifies
        // both registers.
        var latch = _tableLatchBase & ~0x04;
        var isolate = _tableIsolateBase & ~0x80;
        var steps = new List<EcWriteStep> { new EcWriteStep(WujieFanEc.RegisterFanTableLatch, latch, 0), new EcWriteStep(WujieFanEc.RegisterFanIsolate, isolate, 0) };
        var verify = new List<EcVerifyStep> { new EcVerifyStep(WujieFanEc.RegisterFanTableLatch, latch), new EcVerifyStep(WujieFanEc.RegisterFanIsolate, isolate) };
        var ok = EcIo.TryWriteSequence(steps, verify, out var error);
        if (!ok)
        {
            Thread.Sleep(20);
            ok = EcIo.TryWriteSequence(steps, verify, out error);
        }
        // Marked inactive even if both attempts failed; the next successful table write relatches.
        _tableActive = false;
        _tableLastRaw1 = -1;
        _tableLastRaw2 = -1;
        if (ok)
            Logger.WriteLine($"[fan] 无界 table：已清锁存+隔离并交还 EC（{reason}）");
        else
            Logger.WriteError($"[fan] 无界 table：⚠\uFE0F 交还 EC 失败（{reason}）：{error} ⇒ EC 可能仍按旧表运行，下次启动写表时会重新锁存");
        return ok;
    }

    /// <summary>
    /// Counts entries up to the first 255 or the end of the shorter array, and returns at least 1,
    /// so an empty curve counts as 1. Example: {40,50,255,…} gives 2.
    /// </summary>
    private static int CountValidPoints(byte[] temps, int[] duties)
    {
        var count = 0;
        for (var i = 0; i < temps.Length && i < duties.Length; i++)
        {
            if (temps[i] == 255)
                break;
            count++;
        }
        return Math.Max(1, count);
    }

    /// <summary>按曲线在相邻两点间线性插值，返回 %</summary>
    private static int ResolveDuty(byte[] temps, int[] duties, int points, int temp)
    {
        // Temps are copied only up to points. A negative temperature is treated as 0, and at or
        // below the first point the first duty is returned.
        if (points <= 0)
            return 100;
        var curve = new byte[points];
        Array.Copy(temps, curve, points);
        temp = Math.Max(temp, 0);
        if (temp <= curve[0])
            return duties[0];
        for (var i = 1; i < points; i++)
        {
            int upper = curve[i];
            if (upper == 255)
                break;
            if (temp <= upper)
            {
                int lower = curve[i - 1];
                var span = Math.Max(1, upper - lower);
                var delta = duties[i] - duties[i - 1];
                // Example: temps {40,60}, duties {20,60}, 50 ℃: span 20, delta 40, 20 +
                // round(40·10/20) = 40%.
                return duties[i - 1] + (int)Math.Round((double)delta * (temp - lower) / span);
            }
        }
        // Above the last point, the last duty applies.
        return duties[Math.Max(0, points - 1)];
    }

    private bool ReadEc(int address, out int value)
    {
        // Discards the error text; callers only need success and value.
        return EcIo.TryReadByte(address, out value, out _);
    }

    /// <summary>
    /// Copy of Start's arguments kept for recovery; GPU arrays are empty instead of null.
    /// </summary>
    private sealed class PendingStart
    {
        internal bool Independent;
        internal byte[] CpuTemps = Array.Empty<byte>();
        internal int[] CpuDuties = Array.Empty<int>();
        internal byte[] GpuTemps = Array.Empty<byte>();
        internal int[] GpuDuties = Array.Empty<int>();
    }

    /// <summary>
    /// Table is the only working backend; Unavailable is the initial value and the result when
    /// selection fails.
    /// </summary>
    private enum ControlBackend
    {
        Table,
        Unavailable,
    }
}
