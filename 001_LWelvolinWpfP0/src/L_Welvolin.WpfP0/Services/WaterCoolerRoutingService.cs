/*
 * Decides how a liquid cooler is controlled and routes commands to it. The three routes are a
 * manufacturer BLE link, the legacy GCU path (hardware values on WelvolinHw, commands through
 * WelvolinService), and an "observed" state that is only displayed. InitializeAsync picks the
 * first Route. After that, BLE connection events, RefreshAsync, reconnect scheduling, binding and
 * Disconnect change it and raise RouteChanged so listeners re-read state. Pump, fan and light
 * commands dispatch on Route to either the service or the BLE object. A 2-second timer runs a
 * temperature curve for fan duty and pump step. Int flags changed through Interlocked/Volatile
 * keep init, connect, reconnect, curve ticks and disposal from overlapping.
 */
using System;
using System.Collections.Generic;
using L_Welvolin.WpfP0.Resources;
using CalleVel;
using CalleVel.Contracts;
using CalleVel.Hardware;
using System.Threading;
using System.Threading.Tasks;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// P0 蓝牙水冷发现/路由：BLE 优先，再用 GCU 受控。Observed 只展示、不控制。
    /// </summary>
    internal sealed class WaterCoolerRoutingService : IDisposable
    {
        private readonly WelvolinHw _hw;
        private readonly WelvolinService _service;
        /// <summary>
        /// Created in InitializeAsync and set back to null in Dispose, so every member null-checks
        /// it before use.
        /// </summary>
        private WaterCoolerBle? _ble;
        /// <summary>
        /// 0/1 flag swapped with Interlocked.Exchange so the body of InitializeAsync runs at most
        /// once, even under concurrent calls.
        /// </summary>
        private int _initStarted;
        /// <summary>
        /// Set while ConnectSavedAsync is running; a second caller returns at once instead of
        /// starting a parallel AutoConnectAsync.
        /// </summary>
        private int _connecting;
        /// <summary>
        /// Result of the most recent system-Bluetooth probe; HasBleDevice, InitializeAsync and
        /// RefreshAsync read its IsConnected.
        /// </summary>
        private SystemBluetoothConnectionObservation _observation;
        private int _disposed;
        /// <summary>
        /// Set by Disconnect and cleared at the start of ConnectSavedAsync; while it is set,
        /// ScheduleReconnect and its delayed task do not reconnect.
        /// </summary>
        private int _manualDisconnect;
        /// <summary>
        /// Keeps at most one delayed reconnect pending; it is cleared in that task's finally block.
        /// </summary>
        private int _reconnectQueued;

        /// <summary>
        /// The curve timer starts here with a 2000 ms due time and period, before InitializeAsync
        /// has run. Ticks return early until CurveEnabled is true, which needs a connected BLE
        /// route.
        /// </summary>
        internal WaterCoolerRoutingService(WelvolinHw hw, WelvolinService service)
        {
            _hw = hw;
            _service = service;
            // 节能核心：温度曲线驱动（每 2s tick，温度变化才下发；CurveEnabled 守卫）。
            _curveTimer = new Timer(_ => CurveTick(), null, 2000, 2000);
        }

        #region 温度曲线

        /// <summary>曲线是否有效：开启 + BLE 路由且已连接。</summary>
        internal bool CurveEnabled => AppConfig.Is("lc_curve_enabled") && IsBleRoute && _ble?.IsConnected == true;

        /// <summary>当前曲线（持久化）。</summary>
        internal IReadOnlyList<WaterCoolerCurvePoint> CurvePoints => WaterCoolerCurve.Load();

        /// <summary>保存曲线 + 启用，并立即按当前温度下发一次。</summary>
        internal Task<bool> SetCurveAsync(IReadOnlyList<WaterCoolerCurvePoint> points, int? pumpStart = null, int? pumpTurbo = null)
        {
            // Needs a connected BLE route and at least two points. Otherwise it returns false
            // without saving anything or enabling the curve.
            if (!IsBleRoute || _ble?.IsConnected != true || points == null || points.Count < 2)
            {
                return Task.FromResult(false);
            }
            if (pumpStart.HasValue)
            {
                // Out-of-range values are clamped, e.g. 20 becomes 30 and 99 becomes 95.
                WaterCoolerCurve.PumpStartTemp = Math.Clamp(pumpStart.Value, 30, 95);
            }
            if (pumpTurbo.HasValue)
            {
                // Keeps turbo at least 5° above start: with start 60 and requested turbo 50, the
                // clamp gives 50 and Max(65, 50) yields 65.
                WaterCoolerCurve.PumpTurboTemp = Math.Max(WaterCoolerCurve.PumpStartTemp + 5, Math.Clamp(pumpTurbo.Value, 35, 100));
            }

            // The points are saved and the flag flushed before the first write, so CurveEnabled
            // and CurvePoints already reflect the new curve on the next tick.
            WaterCoolerCurve.Save(points);
            AppConfig.Set("lc_curve_enabled", 1);
            AppConfig.Flush();
            // Resetting the cached duty makes the next tick write even if the evaluated duty
            // equals the old one.
            _lastCurveDuty = -1;
            _lastCurvePumpProfile = NotSaved; // 强制下次泵侧也重下（距离任何真实 profile 不等）
            // The returned bool reflects only the fan write; the pump write result is not
            // included.
            return ApplyCurveNowAsync();
        }

        /// <summary>手动风扇下发会调用：关曲线。</summary>
        internal void DisableCurve()
        {
            // Only the fan cache is reset here; the pump cache keeps its value until SetCurveAsync
            // forces it to NotSaved.
            AppConfig.Set("lc_curve_enabled", 0);
            AppConfig.Flush();
            _lastCurveDuty = -1;
        }

        /// <summary>
        /// Timer callback, hence async void; every exception inside the try is logged instead of
        /// escaping onto the timer thread.
        /// </summary>
        private async void CurveTick()
        {
            // The busy flag makes a tick skip while the previous tick's BLE writes are still
            // awaiting.
            if (!CurveEnabled || Interlocked.Exchange(ref _curveBusy, 1) != 0 || _ble?.IsConnected != true)
            {
                return;
            }
            try
            {
                int temp = CurrentTemperature();
                int duty = WaterCoolerCurve.Evaluate(CurvePoints, temp);
                // Writes only when the duty changed, and caches it only after a successful write,
                // so a failed write is retried on the next tick.
                if (duty != _lastCurveDuty && await _ble.WriteFan(duty).ConfigureAwait(false))
                {
                    _lastCurveDuty = duty;
                    Logger.WriteLine($"[water-curve] temp={temp}°C fan={duty}%");
                }
                // The pump step is evaluated on every tick whether or not the fan write happened
                // or succeeded.
                await ApplyCurvePumpAsync(temp).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("[water-curve] failed: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _curveBusy, 0);
            }
        }

        /// <summary>
        /// Unlike CurveTick, this writes the fan duty without comparing it to the cached value.
        /// </summary>
        private async Task<bool> ApplyCurveNowAsync()
        {
            if (_ble?.IsConnected != true)
            {
                return false;
            }
            int temp = CurrentTemperature();
            int duty = WaterCoolerCurve.Evaluate(CurvePoints, temp);
            bool fanOk = await _ble.WriteFan(duty).ConfigureAwait(false);
            if (fanOk)
            {
                _lastCurveDuty = duty;
            }
            await ApplyCurvePumpAsync(temp).ConfigureAwait(false);
            return fanOk;
        }

        #region 曲线模式的泵控逻辑（温度阈值 → 三档泵）

        // 阈值取 WaterCoolerCurve.PumpStartTemp / PumpTurboTemp（用户在风扇曲线 UI 里调）
        private int _lastCurvePumpProfile = NotSaved; // 避免和真实 profile 碰撞（[-1..2]）

        /// <summary>曲线模式下的泵侧三档切换：温度 &lt; PumpStartTemp 关 (-1)，[Start, Turbo) 静音 (0)，≥ Turbo 极速 (2)，各档只变一次下发一次。</summary>
        private async Task ApplyCurvePumpAsync(int temperatureC)
        {
            if (_ble?.IsConnected != true) return;

            int startT = WaterCoolerCurve.PumpStartTemp;
            // Repeats the start+5 floor in case the stored turbo threshold is lower.
            int turboT = Math.Max(startT + 5, WaterCoolerCurve.PumpTurboTemp);

            // Example with start 50 and turbo 70: 45° gives -1 (off), 60° gives 0 (quiet), 70° or
            // more gives 2 (turbo); profile 1 is never chosen here.
            int desired = temperatureC < startT ? -1 : (temperatureC >= turboT ? 2 : 0);
            // Skips the BLE write when the step is unchanged, so a steady temperature causes no
            // pump traffic.
            if (desired == _lastCurvePumpProfile) return;

            // PumpOff：直接发 (0, 0) 关泵。
            if (desired < 0)
            {
                // Off is sent as duty 0 and voltage 0 rather than through PumpSetting.
                if (await _ble.WritePump(0, 0).ConfigureAwait(false))
                {
                    _lastCurvePumpProfile = -1;
                }
                return;
            }

            // PumpSetting maps the profile number to the duty/voltage pair the BLE device
            // receives.
            var (duty, voltage) = WaterCoolerBle.PumpSetting(desired);
            if (await _ble.WritePump(duty, voltage).ConfigureAwait(false))
            {
                // The step is cached only after a successful write, so a failed write is retried
                // on the next tick.
                _lastCurvePumpProfile = desired;
                Logger.WriteLine($"[water-curve] temp={temperatureC}°C pump={desired} ({duty}%, v={voltage})");
            }
        }

        #endregion

        /// <summary>
        /// -1 means no duty has been written yet, which forces the next evaluation to write.
        /// </summary>
        private int _lastCurveDuty = -1;
        private int _curveBusy;
        private Timer? _curveTimer;
        /// <summary>
        /// -2 lies outside the -1..2 range that ApplyCurvePumpAsync produces, so the first
        /// comparison after a reset always differs.
        /// </summary>
        private const int NotSaved = -2;

        /// <summary>
        /// Returns the hotter of CPU and GPU, e.g. CPU 72 and GPU 65 gives 72. A null _hw, a
        /// negative reading or an exception all yield 0.
        /// </summary>
        private int CurrentTemperature()
        {
            // 取 max(cpu,gpu)，每 2s 采样一次。
            try { return Math.Max(0, Math.Max(_hw?.CpuTemp ?? 0, _hw?.GpuTemp ?? 0)); }
            catch { return 0; }
        }

        #endregion

        /// <summary>
        /// Written from the init path, the BLE ConnectionChanged handler and background
        /// continuations, not only from the caller's thread.
        /// </summary>
        internal LiquidCoolingControlRoute Route { get; private set; }

        internal bool IsGcuRoute => Route == LiquidCoolingControlRoute.LegacyWmiMtFan;

        internal bool IsBleRoute => Route == LiquidCoolingControlRoute.ManufacturerBle;

        internal bool IsObservedBle => Route == LiquidCoolingControlRoute.SystemBluetoothObserved;

        /// <summary>
        /// True if a BLE backend exists and there is a saved device, a live BLE link, or a
        /// system-level connection from the last probe.
        /// </summary>
        internal bool HasBleDevice => _ble != null && (_ble.HasSavedDevice || _ble.IsConnected || _observation.IsConnected);

        internal bool IsBleConnected => _ble?.IsConnected == true;

        // ---- 绑定 / 配对（§8：水冷独立于 LM 设备参数层）----
        internal bool IsBoundDevice => _ble?.HasBoundDevice == true;
        internal string BoundDeviceName => _ble?.BoundDeviceName ?? "";

        /// <summary>释放已绑水冷并回退到无水冷状态。</summary>
        internal void UnbindDevice()
        {
            // Route is not changed here; listeners are only notified so they can re-read state.
            _ble?.UnbindDevice();
            RouteChanged?.Invoke();
        }

        internal bool HasBleBackend => _ble != null;
        internal ulong BoundAddress => _ble?.BoundAddress ?? 0;
        /// <summary>
        /// Returns an empty array when no BLE backend has been created yet.
        /// </summary>
        internal IReadOnlyList<(string Name, ulong Address, short Rssi)> DevicesSnapshot()
            => _ble == null ? Array.Empty<(string Name, ulong Address, short Rssi)>() : _ble.Devices.ToArray();
        internal void ClearDevices() => _ble?.ClearDevices();

        /// <summary>
        /// A failure to start the scan is logged and not rethrown.
        /// </summary>
        internal void StartPairingScan()
        {
            try { _ble?.StartScan(); }
            catch (Exception ex) { Logger.WriteLine("BLE 配对扫描启动失败：" + ex.Message); }
        }
        internal void StopPairingScan() => _ble?.StopScan();

        /// <summary>
        /// Route switches to BLE only on a successful bind, but RouteChanged is raised either way.
        /// </summary>
        internal async Task<bool> BindDeviceAsync(ulong address, string name)
        {
            if (_ble == null) return false;
            bool ok = await _ble.BindDeviceAsync(address, name).ConfigureAwait(false);
            if (ok) Route = LiquidCoolingControlRoute.ManufacturerBle;
            RouteChanged?.Invoke();
            return ok;
        }

        internal bool SupportsFanLed => _ble?.SupportsFanLed == true;

        /// <summary>
        /// On the GCU route the hardware value is read; on any other route the BLE saved profile is
        /// used. Values below -1 (e.g. -2) are reported as -1.
        /// </summary>
        internal int PumpProfile
        {
            get
            {
                int profile = IsGcuRoute ? _hw?.LcPumpControl ?? -1 : _ble?.SavedPumpProfile ?? -1;
                return profile >= -1 ? profile : -1;
            }
        }

        /// <summary>
        /// While the curve is active, the curve sentinel wins over any saved or hardware fan
        /// profile.
        /// </summary>
        internal int FanProfile
        {
            get
            {
                if (CurveEnabled)
                {
                    return WaterCoolerStateMap.CurveFanProfile; // 曲线模式，风扇 UI 锁
                }

                int profile = IsGcuRoute
                    ? _hw?.LcFanControl ?? -1
                    : _ble?.SavedFanProfile ?? -1;
                return profile >= -1 ? profile : -1;
            }
        }

        /// <summary>
        /// Only the GCU route checks a reported connection flag; the BLE route text assumes the
        /// link is up because Route is only ManufacturerBle while connected.
        /// </summary>
        internal string StatusText => Route switch
        {
            LiquidCoolingControlRoute.LegacyWmiMtFan => _hw?.LcReportedConnected == true ? WpfStrings.L("水冷已连接", "Liquid cooler connected") : WpfStrings.L("水冷未连接", "Liquid cooler disconnected"),
            LiquidCoolingControlRoute.ManufacturerBle => WpfStrings.L("蓝牙水冷已连接", "Bluetooth liquid cooler connected"),
            LiquidCoolingControlRoute.SystemBluetoothObserved => WpfStrings.L("检测到蓝牙水冷（未连接）", "Bluetooth liquid cooler detected (not connected)"),
            _ => WpfStrings.L("未检测到水冷", "No liquid cooler detected"),
        };

        /// <summary>
        /// Raised from ConfigureAwait(false) continuations and from BLE callbacks, so handlers may
        /// run off the UI thread.
        /// </summary>
        internal event Action? RouteChanged;

        internal async Task InitializeAsync()
        {
            // A second call returns immediately without raising RouteChanged.
            if (Interlocked.Exchange(ref _initStarted, 1) != 0)
            {
                return;
            }

            try
            {
                // LcStatusMonitor 已在 ReadTransientState/AppHost.Start 里预热发现；这里只复用缓存，避免
                // 路由层再起第一次冷 MI_MtFan 继续堆积 WMI provider index。
                bool gcuControllable = _hw?.LcGcuControllable == true && _hw.IsLcStatusFresh(TimeSpan.FromSeconds(15));
                _ble = new WaterCoolerBle();
                // Registered before the first probe so connection changes during probing also
                // update Route. A disconnect schedules a reconnect before listeners are notified.
                _ble.ConnectionChanged += connected =>
                {
                    Route = connected && _ble?.IsConnected == true ? LiquidCoolingControlRoute.ManufacturerBle :
                            _ble?.HasSavedDevice == true ? LiquidCoolingControlRoute.SystemBluetoothObserved : LiquidCoolingControlRoute.None;
                    if (!connected)
                    {
                        ScheduleReconnect();
                    }

                    RouteChanged?.Invoke();
                };

                try
                {
                    // If probing fails, Route becomes None and the method returns; the finally
                    // block still raises RouteChanged.
                    _observation = await _ble.ProbeSystemConnectionAsync(_hw?.LcDeviceMacs, false).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("BLE 水冷：系统蓝牙探测失败（保持隐藏）：" + ex.Message);
                    Route = LiquidCoolingControlRoute.None;
                    return;
                }

                // 降级：有已连接 BLE 或已保存 BLE 凭据 → BLE 路线（后续异步确认/自动连接）
                if (_ble.IsConnected)
                {
                    Route = LiquidCoolingControlRoute.ManufacturerBle;
                    return; // 已连接
                }

                if (_ble.HasSavedDevice)
                {
                    Route = LiquidCoolingControlRoute.SystemBluetoothObserved;
                    // Fire-and-forget; ConnectSavedAsync updates Route and raises RouteChanged
                    // itself when it finishes.
                    _ = ConnectSavedAsync(); // 就绪后静默重连
                    return;
                }

                if (_observation.IsConnected)
                {
                    Route = LiquidCoolingControlRoute.SystemBluetoothObserved; // 后续可按 MAC 绑定
                    return;
                }

                // 没有 BLE：GCU 受控优先
                if (gcuControllable)
                {
                    Route = LiquidCoolingControlRoute.LegacyWmiMtFan;
                    return; // GCU 已连接
                }

                // With no BLE evidence and no usable GCU, a liquid-cooling-capable machine is
                // still shown as observed, and a saved-device connect is attempted.
                if (_hw?.SupportsLiquidCooling == true)
                {
                    Route = LiquidCoolingControlRoute.SystemBluetoothObserved;
                    _ = ConnectSavedAsync(); // 就绪后静默重连
                    return;
                }
                Route = LiquidCoolingControlRoute.None;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("BLE 水冷路由初始化失败（忽略，GCU/其它功能不受影响）：" + ex.Message);
                Route = LiquidCoolingControlRoute.None;
            }
            finally
            {
                // Runs on every path, including the early returns, so listeners always see the
                // initial Route.
                RouteChanged?.Invoke();
            }
        }

        private void ScheduleReconnect()
        {
            // Nothing is queued without a saved device, after a manual disconnect, after disposal,
            // or while another reconnect is pending.
            if (_ble?.HasSavedDevice != true || Volatile.Read(ref _manualDisconnect) != 0 || Volatile.Read(ref _disposed) != 0 ||
                Interlocked.Exchange(ref _reconnectQueued, 1) != 0)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    // Waits 3 s, then re-checks connection, manual disconnect and disposal,
                    // because any of them may have changed during the delay.
                    await Task.Delay(3000).ConfigureAwait(false);
                    if (_ble?.IsConnected != true && Volatile.Read(ref _manualDisconnect) == 0 && Volatile.Read(ref _disposed) == 0)
                    {
                        await ConnectSavedAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Cleared in finally so a later disconnect can queue a new attempt even if
                    // ConnectSavedAsync threw.
                    Interlocked.Exchange(ref _reconnectQueued, 0);
                }
            });
        }

        private async Task ConnectSavedAsync()
        {
            // Any connect attempt, including ones started by init or refresh, re-enables automatic
            // reconnects.
            Volatile.Write(ref _manualDisconnect, 0);
            // An overlapping call returns without touching Route or raising RouteChanged.
            if (_ble == null || Interlocked.Exchange(ref _connecting, 1) != 0 || Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            try
            {
                bool ok = await _ble.AutoConnectAsync().ConfigureAwait(false);
                // A failed connect leaves the cooler as observed, not None, so it stays visible.
                Route = ok && _ble.IsConnected ? LiquidCoolingControlRoute.ManufacturerBle : LiquidCoolingControlRoute.SystemBluetoothObserved;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("BLE 水冷自动连接失败（保持隐藏/仅状态）：" + ex.Message);
                Route = LiquidCoolingControlRoute.SystemBluetoothObserved;
            }
            finally
            {
                Interlocked.Exchange(ref _connecting, 0);
                RouteChanged?.Invoke();
            }
        }

        /// <summary>
        /// If another connect is already running, ConnectSavedAsync returns at once and the result
        /// reflects the state at that moment.
        /// </summary>
        internal async Task<bool> ReconnectAsync()
        {
            if (_ble == null || Volatile.Read(ref _disposed) != 0)
            {
                return false;
            }

            await ConnectSavedAsync().ConfigureAwait(false);
            return IsBleRoute && _ble.IsConnected;
        }

        internal async Task<bool> RefreshAsync()
        {
            if (IsGcuRoute)
            {
                // The GCU route is refreshed only through the service; BLE probing is skipped.
                return _service == null ? false : await _service.RefreshLiquidCoolingStatus().ConfigureAwait(false);
            }

            if (_ble != null)
            {
                try
                {
                    // Re-probes, then applies the same BLE precedence as InitializeAsync and
                    // starts a connect for a saved device.
                    _observation = await _ble.ProbeSystemConnectionAsync(_hw?.LcDeviceMacs, true).ConfigureAwait(false);
                    if (_ble.IsConnected)
                    {
                        Route = LiquidCoolingControlRoute.ManufacturerBle;
                    }
                    else if (_ble.HasSavedDevice)
                    {
                        Route = LiquidCoolingControlRoute.SystemBluetoothObserved;
                        _ = ConnectSavedAsync();
                    }
                    else
                    {
                        Route = _observation.IsConnected ? LiquidCoolingControlRoute.SystemBluetoothObserved : LiquidCoolingControlRoute.None;
                    }
                    // True when anything was found, whether a system-level connection or a
                    // non-None route.
                    return _observation.IsConnected || Route != LiquidCoolingControlRoute.None;
                }
                catch
                {
                    // A probe exception returns false and leaves Route and _observation unchanged.
                    return false;
                }
            }
            return false;
        }

        internal void Disconnect()
        {
            // Set before disconnecting so the ConnectionChanged handler's ScheduleReconnect sees
            // it and does not queue a reconnect.
            Volatile.Write(ref _manualDisconnect, 1);
            if (_ble == null)
            {
                return;
            }

            try
            {
                _ble.Disconnect();
            }
            catch (Exception ex)
            {
                Logger.WriteLine("BLE 水冷断开失败：" + ex.Message);
            }

            // With a saved device the cooler stays visible as observed; otherwise Route falls back
            // to None.
            Route = _ble.HasSavedDevice ? LiquidCoolingControlRoute.SystemBluetoothObserved : LiquidCoolingControlRoute.None;
            RouteChanged?.Invoke();
        }

        /// <summary>
        /// 切泵档位。<paramref name="profile"/> -1=关（MT -1 / BLE（0,0））；
        /// 0=静音，1=平衡，2=极速 → 经 CalleVel 的共享泵档映射（WpfP0 不再维护本地副本）。
        /// </summary>
        internal async Task<bool> SetPumpAsync(int profile)
        {
            // The profile is persisted for restore only when the write succeeded.
            bool ok = await SetPumpCoreAsync(profile).ConfigureAwait(false);
            if (ok)
            {
                WaterCoolerRestore.Save(profile);
            }
            return ok;
        }

        private async Task<bool> SetPumpCoreAsync(int profile)
        {
            if (IsGcuRoute)
            {
                // On the GCU route, a negative profile switches the fan to auto rather than
                // setting a pump level.
                return _service == null ? false : profile < 0 ? await _service.SwitchLcFanAuto().ConfigureAwait(false) : await _service.SwitchLcPump(profile).ConfigureAwait(false);
            }

            // BLE writes are passed the CPU-only temperature. The observed and None routes return
            // false.
            return IsBleRoute && _ble != null && await _ble.ApplyPumpProfileAsync(profile, Temperature(), true).ConfigureAwait(false);
        }

        /// <summary>
        /// 切风扇档位。<paramref name="profile"/> -1=关（MT -1 / BLE（0,0）），
        /// 0=静音，1=平衡，2=极速，其余走风扇自适应/GCU 自动。
        /// </summary>
        internal async Task<bool> SetFanAsync(int profile)
        {
            // The fan profile is persisted for restore only when the write succeeded.
            bool ok = await SetFanCoreAsync(profile).ConfigureAwait(false);
            if (ok)
            {
                WaterCoolerRestore.Save(fanProfile: profile);
            }
            return ok;
        }

        private async Task<bool> SetFanCoreAsync(int profile)
        {
            if (profile >= 0)
            {
                // The curve is turned off before the write, so it stays off even if the write
                // fails.
                DisableCurve(); // 手动风挡 = 关曲线
            }
            if (IsGcuRoute)
            {
                return _service == null ? false : profile < 0 ? await _service.SwitchLcFanAuto().ConfigureAwait(false) : await _service.SwitchLcFan(profile).ConfigureAwait(false);
            }

            return IsBleRoute && _ble != null && await _ble.ApplyFanProfileAsync(profile, Temperature(), true).ConfigureAwait(false);
        }

        /// <summary>
        /// On the BLE route, lighting is offered only while the link is up.
        /// </summary>
        internal bool SupportsLight => IsGcuRoute
            ? LiquidCoolingLightService.SupportsColor(_hw)
            : IsBleRoute && _ble?.IsConnected == true;

        internal IReadOnlyList<LiquidLightOption> LightOptions
        {
            get
            {
                if (IsGcuRoute)
                {
                    return LiquidCoolingLightService.Options(_hw);
                }

                // BLE extras are inserted before the last entry of the generic list. For [a, b,
                // last] with fan LED support the result is [a, b, rotate, fan_rotate, fan_rainbow,
                // last]. The generic list must not be empty.
                var options = new List<LiquidLightOption>(LiquidCoolingLightService.Options(null));
                options.Insert(options.Count - 1, new LiquidLightOption("rotate", WpfStrings.L("旋转光斑", "Rotating spot"), false));
                if (SupportsFanLed)
                {
                    options.Insert(options.Count - 1, new LiquidLightOption("fan_rotate", WpfStrings.L("风扇旋转", "Fan spin"), false));
                    options.Insert(options.Count - 1, new LiquidLightOption("fan_rainbow", WpfStrings.L("风扇彩虹", "Fan rainbow"), false));
                }
                return options;
            }
        }

        /// <summary>
        /// BLE falls back to the GCU saved color when no BLE backend exists.
        /// </summary>
        internal System.Drawing.Color LightColor => IsGcuRoute ? LiquidCoolingLightService.SavedColor : _ble?.SavedLightColor ?? LiquidCoolingLightService.SavedColor;

        internal string LightProfile => IsGcuRoute ? LiquidCoolingLightService.SavedProfile : _ble?.SavedLightProfile ?? LiquidCoolingLightService.SavedProfile;

        internal async Task<bool> ApplyLightAsync(string profile, System.Drawing.Color color)
        {
            if (IsGcuRoute)
            {
                // On success, a status refresh is started without awaiting it, so the result
                // returns immediately.
                bool applied = await LiquidCoolingLightService.ApplyAsync(_service, _hw, profile, color).ConfigureAwait(false);
                if (applied && _service != null)
                {
                    _ = _service.RefreshLiquidCoolingStatus(); // 后台刷新缓存，不影响按钮反馈
                }
                return applied;
            }
            return IsBleRoute && _ble != null && await _ble.ApplyLightProfileAsync(profile, color, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Always saved through the GCU light service, whatever the current route.
        /// </summary>
        internal void SaveLightColor(System.Drawing.Color color) => LiquidCoolingLightService.SaveColor(color);

        /// <summary>
        /// CPU temperature only, unlike CurrentTemperature, which uses the maximum of CPU and GPU;
        /// failures and negatives yield 0.
        /// </summary>
        private int Temperature()
        {
            try { return Math.Max(0, _hw?.CpuTemp ?? 0); }
            catch { return 0; }
        }

        /// <summary>
        /// Runs once. It disposes the BLE backend, ignoring errors, stops the curve timer and sets
        /// Route to None without raising RouteChanged.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            try { _ble?.Dispose(); } catch { }
            _curveTimer?.Dispose();
            _curveTimer = null;
            _ble = null;
            Route = LiquidCoolingControlRoute.None;
        }
    }
}
