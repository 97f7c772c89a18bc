/*
 * Listens on a background thread for WMI AcpiTest_EventULong events and raises Pressed when the
 * code is the performance key or one of its aliases. Start sets _started once, starts a heartbeat
 * log and launches ListenLoop on an MTA thread. ListenLoop prefers the COM listener and falls back
 * to a ManagementEventWatcher loop only if COM cannot start. Both paths pass each code to
 * HandleCode, which counts it, raises AcpiCode, logs it and debounces key presses. Dispose clears
 * _started, and each loop checks that flag after every timed wait, so the thread ends by itself.
 */
using System;
using System.Management;
using System.Threading;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// 监听「性能模式切换键」：订阅 root\WMI:AcpiTest_EventULong，
    /// 性能键的值是 ULong=176（另有别名值）。
    /// 优先走 COM 订阅，不可用时退回 System.Management 的拉取模式。
    /// 监听运行在独立的 MTA 后台线程上。
    /// </summary>
    internal sealed class PerformanceKeyService : IDisposable
    {
        /// <summary>性能模式切换：功能键在 AcpiTest_EventULong 总线上下发的值</summary>
        internal const int PerformanceKeyCode = 176;

        /// <summary>
        /// 性能切换键的别名值，与 176 同样触发切换。
        /// </summary>
        private static readonly int[] PerformanceKeyAliases = { 192, 201 };

        /// <summary>
        /// Holds the active pull-mode watcher so that Dispose can stop it from another thread. It
        /// is null outside ListenManagement's subscription.
        /// </summary>
        private ManagementEventWatcher? _watcher;
        /// <summary>
        /// Environment.TickCount64 of the last key event, whether it was accepted or dropped. 0
        /// means no key event yet.
        /// </summary>
        private long _lastPressedTick;
        /// <summary>
        /// 1 while listening and 0 otherwise. It is accessed through Interlocked and Volatile
        /// because the listen thread polls it.
        /// </summary>
        private int _started;
        /// <summary>
        /// Counts every code passed to HandleCode, key or not, for the heartbeat message.
        /// </summary>
        private int _eventCount;
        private Timer? _heartbeat;
        private Thread? _listenThread;

        /// <summary>切换键被按下</summary>
        internal event Action? Pressed;

        /// <summary>原始 ACPI ULong（排查用） 复用同一 AcpiTest_EventULong 订阅</summary>
        internal event Action<int>? AcpiCode;

        internal void Start()
        {
            // Only the first call while the flag is 0 starts the timer and the thread.
            if (Interlocked.Exchange(ref _started, 1) != 0) return;

            // 每 20 秒心跳：值始终 0 = 事件根本没送到这里
            _heartbeat = new Timer(_ => Logger.WriteErrorIfChanged(
                "perfkey-alive-" + _eventCount,
                $"[perfkey] 监听中 · 本次运行累计收到 ACPI 事件 {_eventCount} 条（0 条 = 事件没送到本进程）"),
                null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));

            // Background thread, so it does not keep the process alive; Dispose never joins it.
            _listenThread = new Thread(ListenLoop) { IsBackground = true, Name = "acpi-event-watcher" };
            // COM 初始化为 MTA：线程没有消息泵
            _listenThread.SetApartmentState(ApartmentState.MTA);
            _listenThread.Start();
        }

        /// <summary>
        /// 首选 WMI COM 订阅（WmiAcpiComListener）；COM 不可用时退回 System.Management 拉取模式。
        /// </summary>
        private void ListenLoop()
        {
            // The COM listener is disposed before the fallback starts, so the two channels never
            // run together.
            using (var com = new WmiAcpiComListener())
            {
                // ListenCom returns only after _started drops to 0, and it always returns true.
                // Once TryStart succeeds, the fallback is never reached. The method value is
                // logged in both outcomes.
                if (com.TryStart(out var method) && ListenCom(com))
                {
                    Logger.WriteError($"[perfkey] 订阅方式={method} · COM 通道结束");
                    return;
                }
                Logger.WriteError($"[perfkey] COM 通道不可用（{method}）⇒ 退回 System.Management");
            }
            ListenManagement();   // 兜底：System.Management 原路
        }

        /// <summary>COM 半同步等事件（收→处理→等）；长时间无事件时记录警告。</summary>
        private bool ListenCom(WmiAcpiComListener com)
        {
            Logger.WriteError($"[perfkey] 已订阅 ACPI 性能键事件 ULong={PerformanceKeyCode}（COM 半同步 · MTA）");
            long lastHit = Environment.TickCount64, lastWarn = Environment.TickCount64;
            while (Volatile.Read(ref _started) != 0)
            {
                // Each wait lasts at most 2000 ms, which bounds how long the loop takes to notice
                // the stop flag.
                if (com.TryNext(2000, out int code)) { lastHit = Environment.TickCount64; HandleCode(code); continue; }
                long now = Environment.TickCount64;
                // With no events at all, the first warning comes about 60 s after subscribing. At
                // 30 s the time since lastWarn is still under 60 s. Later warnings come every 60
                // s.
                if (now - lastHit >= 30_000 && now - lastWarn >= 60_000)
                {
                    lastWarn = now;
                    Logger.WriteError($"[perfkey] COM 30 秒内无事件 · 最近异常={(com.LastError.Length == 0 ? "无" : com.LastError)}");
                }
            }
            return true;
        }

        /// <summary>兜底：ManagementEventWatcher 拉取模式。</summary>
        private void ListenManagement()
        {
            // Rebuilds the scope and watcher after any failure, retrying every 2 s until stopped.
            while (Volatile.Read(ref _started) != 0)
            {
                ManagementEventWatcher? watcher = null;
                try
                {
                    var scope = new ManagementScope(@"root\WMI")
                    {
                        Options =
                        {
                            Impersonation = ImpersonationLevel.Impersonate,
                            EnablePrivileges = true
                        }
                    };
                    scope.Connect();

                    var query = new WqlEventQuery("SELECT * FROM AcpiTest_EventULong");
                    // The 3-second Timeout makes WaitForNextEvent throw TimeoutException
                    // regularly, so the loop can check _started.
                    watcher = new ManagementEventWatcher(scope, query)
                    {
                        Options = { Timeout = TimeSpan.FromSeconds(3) }
                    };

                    _watcher = watcher;
                    Logger.WriteError($"[perfkey] 已订阅 ACPI 性能键事件 ULong={PerformanceKeyCode}（MTA · 拉取模式）");
                    while (Volatile.Read(ref _started) != 0)
                    {
                        ManagementBaseObject? newEvent = null;
                        try
                        {
                            newEvent = watcher.WaitForNextEvent();
                        }
                        catch (TimeoutException)
                        {
                            continue; // 3 秒超时只是复检释放标志
                        }
                        catch (ManagementException ex)
                        {
                            // A ManagementException after Dispose ends the inner loop. While the
                            // service is still running, the exception is ignored and the same
                            // watcher keeps waiting.
                            if (Volatile.Read(ref _started) == 0)
                            {
                                Logger.WriteError($"[perfkey] 订阅已停止：{ex.Message}");
                                break;
                            }
                            continue;
                        }

                        if (newEvent is null) continue;
                        try
                        {
                            HandleEventObject(newEvent);
                        }
                        finally
                        {
                            newEvent.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteError($"[perfkey] 订阅失败：{ex.Message}");
                    // Pauses before reconnecting so a lasting failure does not spin.
                    Thread.Sleep(2000);
                }
                finally
                {
                    // Cleanup errors are swallowed because Dispose may already have stopped and
                    // disposed this watcher.
                    try { watcher?.Stop(); watcher?.Dispose(); } catch { }
                    _watcher = null;
                }
            }
        }

        private void OnEventArrived(object sender, EventArrivedEventArgs e)
        {
            HandleEventObject(e.NewEvent);
        }

        private void HandleEventObject(ManagementBaseObject newEvent)
        {
            try
            {
                // Events with no ULong property, or a null value, are ignored.
                object? value = newEvent?.Properties["ULong"]?.Value;
                if (value == null) return;

                // Convert.ToInt32 throws for an unsigned value above int.MaxValue. The catch below
                // then drops that event.
                int code = Convert.ToInt32(value);
                HandleCode(code);
            }
            catch (Exception ex)
            {
                Logger.WriteLine($"[perfkey] 事件处理失败：{ex.Message}");
            }
        }

        /// <summary>收到一个 ULong：原始值记日志 + 性能键（含别名）350 ms 防抖后切换</summary>
        private void HandleCode(int code)
        {
            try
            {
                Interlocked.Increment(ref _eventCount);
                // A throwing AcpiCode handler cannot prevent key handling.
                try { AcpiCode?.Invoke(code); } catch { /* 监听器宿主负责诊断，不影响切换 */ }

                Logger.WriteErrorIfChanged(
                    "acpi-code-" + code,
                    $"[acpi] 收到 ACPI ULong={code}");

                // Only 176, 192 and 201 get past this check.
                if (code != PerformanceKeyCode && Array.IndexOf(PerformanceKeyAliases, code) < 0) return;

                long now = Environment.TickCount64;
                // The tick is stored for dropped events too, so a steady stream fires only once.
                // For events at 0, 300 and 600 ms, the first passes because last is 0. The other
                // two are each 300 ms after the previous event and are dropped.
                long last = Interlocked.Exchange(ref _lastPressedTick, now);
                if (last != 0 && now - last < 350) return; // 350 ms 内的重复事件只处理一次

                Logger.WriteError($"[perfkey] ACPI ULong={code} -> 切换性能模式");
                // Pressed is raised on the listening thread, not on the UI thread.
                Pressed?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.WriteLine($"[perfkey] 切换失败：{ex.Message}");
            }
        }

        public void Dispose()
        {
            // Stops the heartbeat before the listener, so no further heartbeat entries are logged.
            _heartbeat?.Dispose();
            _heartbeat = null;
            // _listenThread 不 Join：后台线程在看到停止标志后自行结束
            Volatile.Write(ref _started, 0);
            _listenThread = null;
            // _started is already 0 here, so stopping this watcher makes the pull loop exit
            // instead of reconnecting.
            if (_watcher != null)
            {
                try
                {
                    _watcher.EventArrived -= OnEventArrived;
                    _watcher.Stop();
                    _watcher.Dispose();
                }
                catch { }
                _watcher = null;
            }
        }
    }
}
