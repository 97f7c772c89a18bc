/*
 * Wraps one WelvolinHw and the WelvolinService bound to it, giving the WPF UI a single object to
 * connect, read state and send commands for modes, battery, display, quick switches, GPU
 * overclock, GPU mux and lighting. On the parameterless path ConnectAsync must run first: it
 * creates the hardware object, can fall back to a local ready state for the NUC/UMI family or the
 * XingyaoPmc2 platform, and then binds the service. Each operation picks a route by platform flags
 * and by whether a service exists, falling back to local EC bytes, ICC files, software colour or
 * local lighting writes. Nearly every member catches exceptions and reports false, -1 or null, so
 * callers see failure as a value. Quick-switch reads pass through a per-key cache that lasts four
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.Contracts;
using CalleVel.Display;
using CalleVel.Gpu;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;
using CalleVel.Helpers;
using CalleVel.Mode;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 后端引擎的 UI 探针 — 直接 new WelvolinHw（所见即所用，是 GUI 的后端）；
/// 把「连接状态」「读 GPU 温度」弹成证据，或者说明为什么没弹。
/// </summary>
internal sealed class BackendProbe : IDisposable
{
    /// <summary>
    /// Leaves _hw and _service null and Connected false, so the hardware-backed members take their
    /// null paths until ConnectAsync has run.
    /// </summary>
    internal BackendProbe() { _disposed = false; }

    // 测试用注入构造：直接注入硬件与服务实例，免触发真实 P/Invoke（既有无参构造行为不变）
    internal BackendProbe(WelvolinHw hw, WelvolinService service = null)
    {
        _hw = hw;
        _service = service;
        // Connected is set true without calling ConnectAsync, so Program.HwReady is not touched
        // and a null service stays null. Members then take their no-service fallbacks.
        Connected = true;
    }

    /// <summary>
    /// Empty after a successful connect or local-ready switch. Otherwise it holds the localized
    /// false-return text or the exception type and message captured by ConnectAsync.
    /// </summary>
    internal string LastError { get; private set; } = "";
    internal bool Connected { get; private set; }

    internal async Task<bool> ConnectAsync()
    {
        try
        {
            // Each call builds a fresh WelvolinHw and stores it in _hw before awaiting the
            // connect, so members read the new object while the connect is still pending.
            GcuIdentity.Prewarm();
            _hw = new WelvolinHw();
            var ok = await _hw.ConnectAsync().ConfigureAwait(false);
            // The fallbacks run in order. The XingyaoPmc2 branch is reached only if ok is still
            // false, so a NUC/UMI machine that took the first branch never takes the second.
            if (!ok && _hw != null && _hw.IsNucUmiFamily)
            {
                _hw.MarkNucLocalReady();
                ok = true;          // NUC/UMI：GCU 不通也可用本地直验 ACPI/EC
                LastError = "";
                Logger.WriteLine("[backend] NUC/UMI GCU 未连接，使用本地 ACPI/EC 模式");
            }
            // P916F GCU 未连接 ⇒ 改 WMAA 本地判据就绪
            if (!ok && XingyaoPmc2.IsXingyaoPlatform())
            {
                _hw.MarkXingyaoLocalReady();
                _service ??= new WelvolinService(_hw);
                ok = true;
                LastError = "";
                Logger.WriteLine("[backend] 星耀 P916F GCU 未连接，使用 WMAA 本地模式");
            }
            if (ok)
            {
                // HwReady is set for a real connect and for either local fallback. The service is
                // then created against _hw, replacing any service bound in the branch above.
                CalleVel.Program.HwReady = true;           // 连接完成 ⇒ 数据条控件获准自启读数
                _service = new WelvolinService(_hw);           // 服务类持 WelvolinHw；连通后绑一次
            }
            Connected = ok;
            if (!ok) LastError = WpfStrings.L("ConnectAsync 返回 false", "ConnectAsync returned false");
            return ok;
        }
        catch (Exception ex) { LastError = $"{ex.GetType().Name}: {ex.Message}"; Connected = false; return false; }
    }

    /// <summary>
    /// GCU 不通时，若确认为 NUC/UMI 平台，强行把 Connected=true，走本地 ACPI/EC。
    /// </summary>
    internal bool TryEnableNucUmiLocalReady()
    {
        try
        {
            // Meant for use after a failed connect. Without a hardware object, or when it is not
            // NUC/UMI, it returns false and changes nothing. Otherwise it binds a service only if
            // none exists, so an existing service is kept.
            if (_hw == null || !_hw.IsNucUmiFamily) return false;
            _service ??= new WelvolinService(_hw);
            _hw.MarkNucLocalReady();
            Connected = true;
            LastError = "";
            Logger.WriteLine("[backend] NUC/UMI 本地 ACPI/EC 就绪（GCU 未连接）");
            return true;
        }
        catch { return false; }
    }

    internal WelvolinHw? Hw => _hw;
    internal WelvolinService? Service => _service;

    /// <summary>
    /// Null when no hardware object exists yet.
    /// </summary>
    internal WelvolinDeviceCapabilities? Capabilities => _hw?.Capabilities;

    internal bool SupportsQuick(string key)
    {
        try
        {
            // Keys served by OS-level or app-level code are supported on any machine, even before
            // a hardware object exists.
            if (key is "apuboost" or "capslock" or "highperf" or "micmute" or "numpad" or "monitoroff"
                or "transparency" or "sleeprtcwake" or "darktheme" or "sleepaway" or "sleepdeep"
                or "winupdate" or "sleepnetoff" or "sleepsysreq" or "sleephibernate") return true;
            if (key is "webcam") return WpfBackend.HasCamera;
            if (_hw == null) return false;
            // The per-key rules below apply only when SupportsQuickSwitch rejected the key.
            // Unknown keys and any exception give false. Example: "usb" with SupportsQuickSwitch
            // false and LocalQuickSwitch false yields false.
            if (_hw.SupportsQuickSwitch(key)) return true;
            // For fanboost a legacy guess (capability flag, Obtaza, NUC/UMI or the experimental
            // local switch) is handed to FeatureGate, which makes the final decision.
            return key switch
            {
                "acrecovery" => _hw.Capabilities.AcRecovery || GcuEcExperimental.LocalQuickSwitch,
                "usb" or "copilot" => GcuEcExperimental.LocalQuickSwitch || _hw.SupportsQuickSwitch(key),
                "fanboost" => FeatureGate.ResolveSupportOrLegacy(
                    FeatureId.FanBoost, _hw,
                    _hw.Capabilities.FanBoost || _hw.UsesObtaza || _hw.IsNucUmiFamily || GcuEcExperimental.LocalQuickSwitch),
                "touchpad" or "winkey" or "fnkey" => GcuEcExperimental.LocalQuickSwitch || _hw.Capabilities.Keyboard || _hw.SupportsQuickSwitch(key),
                _ => false,
            };
        }
        catch { return false; }
    }

    internal int CurrentMode
    {
        get
        {
            // -1 means unknown. A service value of zero or more wins, then the GCU-EC register
            // read, else -1.
            var m = _service?.CurrentMode ?? -1;
            if (m >= 0) return m;
            // 订阅推送前 Service.CurrentMode 仍 -1 ⇒ 直读 GCU-EC VisualMode 寄存器
            if (GcuEcExperimental.TryReadVisualMode(out var vm)) return vm;
            return -1;
        }
    }

    internal int BatteryMode
    {
        get
        {
            // NUC/UMI machines read the mode locally and keep the last good read in
            // _nucBatteryMode. A failed read returns that value (initially -1) rather than falling
            // through to the GCU paths.
            if (_hw?.IsNucUmiFamily == true)
            {
                if (NucBatteryMode.TryReadMode(out var nmode))
                {
                    _nucBatteryMode = nmode;
                    return nmode;
                }
                return _nucBatteryMode;
            }
            // Other machines try, in order: the live GCU value when connected and non-negative,
            // the EC charge-limit override, whatever BatteryProtection still holds with GCU down,
            // and finally -1.
            if (_hw?.IsGcuConnected == true)
            {
                var gmode = _hw.BatteryProtection;
                if (gmode >= 0) return gmode;
            }
            if (EcChargeLimitOverride.TryReadMode(out var emode, out _, out _)) return emode;
            var cached = _hw?.BatteryProtection;
            if (cached is >= 0) return cached.Value;
            return -1;
        }
    }

    /// <summary>
    /// -1 when there is no hardware object.
    /// </summary>
    internal int GpuMode => _hw?.GpuMode ?? -1;

    internal bool SupportsLcdOverdrive
    {
        get
        {
            // An exception from the hardware getter counts as unsupported.
            try { return _hw?.SupportsLcdOverdrive == true; }
            catch { return false; }
        }
    }

    internal bool LcdOverdrive
    {
        get
        {
            try { return _hw?.LcdOverdrive == true; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Goes through the static WpfBackend helper rather than _hw.
    /// </summary>
    internal Task<bool> SetLcdOverdriveAsync(bool on) =>
        WpfBackend.SwitchLcdOverdriveAsync(on);

    internal bool SupportsColorCalibration
    {
        get
        {
            try
            {
                // Support is suggested when the hardware reports it or when any ICC/ICM file sits
                // in the official or custom ICC folder. FeatureGate makes the final decision, and
                // the shadow logger receives the same suggestion tagged as a probe visibility
                // check.
                var suggested = _hw?.SupportsColorCalibration == true || HasLocalIccProfile();
                var result = FeatureGate.ResolveSupportOrLegacy(FeatureId.ColorCalibration, _hw, suggested);
                FeatureGateShadow.LogFeature(FeatureId.ColorCalibration, _hw, suggested, "probe-calibration", "visibility");
                return result;
            }
            catch { return false; }
        }
    }

    private static bool HasLocalIccProfile()
    {
        try
        {
            // Stops at the first folder holding an .icc or .icm file. Missing folders are skipped,
            // and any IO exception yields false.
            foreach (var dir in new[] { IccHelper.OfficialIccDir, IccHelper.CustomIccDir })
            {
                if (Directory.Exists(dir)
                    && (Directory.EnumerateFiles(dir, "*.icc").Any() || Directory.EnumerateFiles(dir, "*.icm").Any()))
                    return true;
            }
        }
        catch { }
        return false;
    }

    internal int ColorCalibrationLevel
    {
        get
        {
            try
            {
                // The result is always within 1..4. Without GCU, the level comes from the highest
                // applied standard ICC: 0 becomes 1 and 7 becomes 4. With GCU, the MQTT level is
                // preferred, WpfBackend's level is used when that is null, and exceptions give 1.
                if (_hw?.IsGcuConnected != true)
                {
                    // GCU 未连接：从已应用 ICC 档位合成
                    return Math.Clamp(Math.Max(1, IccHelper.HighestStandardLevel()), 1, 4);
                }
                return Math.Clamp(_hw?.MqttColorCalibrationLevel ?? WpfBackend.ColorCalibrationLevel(), 1, 4);
            }
            catch { return 1; }
        }
    }

    private bool HasGcuDisplayProfiles
    {
        get
        {
            try
            {
                // A null _hw makes the lifted comparison false, so the result is true only when at
                // least one profile exists.
                return _hw?.DisplayEffectProfiles.Count > 0;
            }
            catch { return false; }
        }
    }

    internal async Task<bool> ApplyDisplayEffectProfileAsync(string mode)
    {
        try
        {
            // NUC/UMI never uses GCU profiles. Elsewhere the mode name must be a key in the GCU
            // profile table. On a miss, the available names are logged and software colour
            // enhancement runs instead, so the result reports whichever route ran.
            if (_hw?.IsNucUmiFamily == true)
                return SoftwareColorEnhancement.Apply(mode);

            if (_service == null || _hw == null
                || !_hw.DisplayEffectProfiles.TryGetValue(mode, out var profile))
            {
                Logger.WriteLine($"[display-effect] GCU 无档位表，改用本地软件色彩增强 mode={mode} · GCU 档位名="
                    + (_hw.DisplayEffectProfiles.Count == 0 ? "（空）" : string.Join("/", _hw.DisplayEffectProfiles.Keys)));
                return SoftwareColorEnhancement.Apply(mode);
            }
            return await _service.ApplyDisplayEffectProfile(profile).ConfigureAwait(false);
        }
        catch { return false; }
    }

    internal async Task RequestDisplayEffectStatusAsync()
    {
        try
        {
            // Does nothing on NUC/UMI or without a service, and swallows failures, so callers
            // cannot tell whether a status request was actually sent.
            if (_hw?.IsNucUmiFamily == true)
                return;
            if (_service != null)
                await _service.RequestDisplayEffectStatus().ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>NUC/UMI：页面进入时把 EC 状态对齐到内存开关，避免关页回来开关与硬件脱节。</summary>
    internal void SyncNucQuickSwitches()
    {
        if (_hw?.IsNucUmiFamily == true)
            NucQuickSwitches.Sync(_hw!);
    }

    /// <summary>GCU-EC 模式：页面进入时从 EC 对齐快捷开关的内存状态。</summary>
    internal void SyncEcExperimentalQuickSwitches()
    {
        // Skipped for Obtaza and NUC/UMI. The NUC sync runs first and the EC byte is read
        // afterwards, so fanboost ends up matching that bit whenever the read succeeds. Example:
        // byte 0x45 has bit 0x40 set, so fanboost becomes true.
        if (_hw == null || _hw.UsesObtaza || _hw.IsNucUmiFamily) return;
        using (var nucTrace = UiTrace.Phase("ec-quick-nuc"))
            NucQuickSwitches.Sync(_hw);
        using (var clampTrace = UiTrace.Phase("ec-quick-clamp"))
        {
            if (AcpiDriverEc.TryReadByte(0x751, out var fb))
                _hw.QuickSwitches["fanboost"] = (fb & 0x40) != 0;
        }
    }

    private bool TrySetEcQuickSwitch(string key, bool on, out string detail)
    {
        // Returns false with empty detail when there is no hardware object or the machine is
        // Obtaza, and false for unlisted keys, so the caller can still try the service. confirmed
        // comes from each setter's readback and only appears in detail; success alone updates the
        // QuickSwitches cache.
        detail = "";
        var hw = _hw;
        if (hw == null || WpfBackend.MachineIsObtaza)
            return false;
        try
        {
            bool ok;
            bool confirmed = false;
            switch (key)
            {
                // Case order matters. The guarded NUC/UMI fanboost case must come before the
                // unguarded one, which tries the EC write first and the backend second.
                case "fanboost" when hw.IsNucUmiFamily:
                    var boost = FanChannel.ApplyBoost(hw, on);
                    (ok, confirmed) = (boost.Route == FanChannel.BoostRoute.Handled, boost.Confirmed);
                    break;
                case "fanboost":
                    ok = hw.TrySetEcFanBoost(on, out confirmed) || hw.TrySetFanBoostViaBackend(on, out confirmed);
                    break;
                case "fnkey": ok = NucQuickSwitches.TrySetFnLock(on, out confirmed); break;
                case "camera": ok = NucQuickSwitches.TrySetCamera(on, out confirmed); break;
                case "winkey": ok = NucQuickSwitches.TrySetWinKeyLock(on, out confirmed); break;
                case "touchpad": ok = NucQuickSwitches.TrySetTouchpad(on, out confirmed); break;
                case "acrecovery": ok = NucQuickSwitches.TrySetAcRecovery(on, out confirmed); break;
                case "copilot": ok = NucQuickSwitches.TrySetCopilot(on, out confirmed); break;
                default: return false;
            }
            if (ok) hw.QuickSwitches[key] = on;
            detail = $"ok={ok} confirmed={confirmed}";
            return ok;
        }
        catch (Exception ex)
        {
            detail = $"{ex.GetType().Name} {ex.Message}";
            return false;
        }
    }

    // 摄像头快读锚：PnP 异步回写后的真实状态；-1 = 尚未读到
    private volatile int _cameraQuickState = -1;
    /// <summary>
    /// 0 when idle and 1 while a background camera read runs. Interlocked.Exchange allows one read
    /// at a time, and a call made during a read returns at once.
    /// </summary>
    private int _cameraSyncBusy;
        internal void SyncCameraQuickState()
    {
        // Reads the PnP camera state on a thread-pool task and stores it in both the volatile
        // anchor and QuickSwitches only if the read succeeds. The captured hw is the object
        // written to, even if _hw changes meanwhile.
        var hw = _hw;
        if (hw == null) return;
        if (Interlocked.Exchange(ref _cameraSyncBusy, 1) != 0) return;
        _ = Task.Run(() =>
        {
            try { if (CameraPnpControl.TryGetEnabled(out var en, out _)) { _cameraQuickState = en ? 1 : 0; hw.QuickSwitches["webcam"] = en; } } catch { }
            finally { Interlocked.Exchange(ref _cameraSyncBusy, 0); }
        });
    }
    /// <summary>
    /// Lets the UI record the state it has just set, so QuickStateCore can answer webcam without
    /// waiting for a PnP read.
    /// </summary>
    internal void SetCameraQuickState(bool on) { _cameraQuickState = on ? 1 : 0; if (_hw != null) _hw.QuickSwitches["webcam"] = on; }

    internal void MarkUserModeSwitch()
    {
        try { _service?.MarkUserModeSwitch(); }
        catch { }
    }

    internal async Task<int> RefreshCurrentModeAsync()
    {
        try
        {
            // Route order: the NUC/UMI local read (-1 on failure, with no further fallback), then
            // the Xingyao read when it applies and succeeds, then the service refresh seeded with
            // its cached mode. Without a service, or on an exception, the result is -1.
            if (_hw?.IsNucUmiFamily == true)
                return NucPerformanceMode.TryReadVisualMode(out var nm) ? nm : -1;
            if (XingyaoPerformanceMode.IsApplicable(_hw)
                && XingyaoPerformanceMode.TryReadVisualMode(out var xm, out _))
                return xm;
            return _service == null ? -1 : await _service.RefreshCurrentModeAsync(_service.CurrentMode).ConfigureAwait(false);
        }
        catch { return -1; }
    }

    internal async Task<WelvolinService.ModeSwitchResult> SwitchModeResultAsync(int mode)
    {
        try
        {
            // A missing service and an exception both report Failed, so callers cannot tell them
            // apart by the enum value.
            return _service == null
                ? WelvolinService.ModeSwitchResult.Failed
                : await _service.SwitchMode(mode).ConfigureAwait(false);
        }
        catch { return WelvolinService.ModeSwitchResult.Failed; }
    }

    /// <summary>
    /// Only Applied counts as true; every other result value is a failure.
    /// </summary>
    internal async Task<bool> SwitchModeAsync(int mode) =>
        await SwitchModeResultAsync(mode).ConfigureAwait(false) == WelvolinService.ModeSwitchResult.Applied;

    internal async Task<bool> SetBatteryModeAsync(int mode)
    {
        try
        {
            // On NUC/UMI a successful set also updates _nucBatteryMode, so BatteryMode returns the
            // new value even if the next local read fails.
            if (_hw?.IsNucUmiFamily == true)
            {
                var ok = NucBatteryMode.TrySet(mode, out var message);
                Logger.WriteLine("[nuc-battery] " + message);
                if (ok) _nucBatteryMode = mode;
                return ok;
            }
            return _hw != null && await _hw.SetBatteryProtection(mode).ConfigureAwait(false);
        }
        catch { return false; }
    }

    /// <summary>动态刷新率开关</summary>
    internal async Task<bool> SwitchAutoRefreshAsync(bool on)
    {
        try
        {
            // False without a service. There is no local fallback for the auto refresh rate.
            return _service != null && await _service.SwitchAutoRefreshRate(on).ConfigureAwait(false);
        }
        catch { return false; }
    }
    internal Task<bool> SwitchLocalDimmingAsync(bool on) => WpfBackend.SwitchLocalDimmingAsync(on);

    /// <summary>固定刷新率（经 GCU 下发）</summary>
    internal async Task<bool> SwitchRefreshRateAsync(int hz)
    {
        try
        {
            return _service != null && await _service.SwitchRefreshRate(hz).ConfigureAwait(false);
        }
        catch { return false; }
    }

    /// <summary>统一快捷开关 → GCU-MQTT（await 以便 UI 拿到确认结果）</summary>
    internal async Task<bool> SwitchQuickAsync(string key, bool on)
    {
        // Only a successful fanboost switch is saved as fanboost_quick and flushed. A failed
        // config write is logged and does not change the returned result.
        var ok = await SwitchQuickCoreAsync(key, on).ConfigureAwait(false);
        if (ok && string.Equals(key, "fanboost", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                AppConfig.Set("fanboost_quick", on ? 1 : 0);
                AppConfig.Flush();
                Logger.WriteLine("[fan] 强冷快捷开关记忆 ⇒ " + (on ? "开" : "关"));
            }
            catch (Exception ex) { Logger.WriteLine("[fan] 强冷记忆写入失败（已吞掉）：" + ex.Message); }
        }
        return ok;
    }

    private async Task<bool> SwitchQuickCoreAsync(string key, bool on)
    {
        // Handlers are tried in a fixed order, and the first one that claims the key decides the
        // result: virtual display blanking, Windows Update, system-level keys, GCU OSD, local OSD,
        // Xingyao keyboard keys, USB via GCU then via EC, EC quick switches, and finally the
        // service, which has a separate call for fanboost. Moving a handler earlier changes which
        // route owns a key.
        try
        {
            // 虚拟显示器黑屏快捷开关
            if (VirtualDisplayBlankService.TryHandleQuickSwitch(key, on, out var vdOk))
                return vdOk;
            if (string.Equals(key, "winupdate", StringComparison.OrdinalIgnoreCase))
            {
                var r = WindowsUpdateGuard.SetDisabled(on);
                Logger.WriteLine("[winupdate] " + (on ? "禁用" : "恢复") + " · " + r.UserDetail());
                return r.Ok;
            }
            // SetSystemQuick returns null for keys it does not handle, which passes them on to the
            // routes below.
            var local = SetSystemQuick(key, on);
            if (local != null) return local.Value;
            if (string.Equals(key, "gcuosd", StringComparison.OrdinalIgnoreCase))
            {
                var o = _service != null && await _service.SwitchQuick("osd", on).ConfigureAwait(false);
                Logger.WriteError($"[gcuosd] {(on ? "显示" : "隐藏")} ⇒ {o}");
                return o;
            }
            // 本地 OSD 开关（独立于 GCU OSD）：只写 AppConfig
            if (string.Equals(key, "osd", StringComparison.OrdinalIgnoreCase))
            {
                // Local OSD only changes the config value, shows a confirmation OSD when turned
                // on, and reports success without any hardware call.
                AppConfig.Set("lm_osd_enabled", on ? 1 : 0);
                AppConfig.Flush();
                if (on) OsdService.Show("\uE7F4", WpfStrings.QuickOsd, WpfStrings.StateOn);
                Logger.WriteError($"[osd] 本地 OSD 开关={on}");
                return true;
            }
            // The key pattern binds as one list, so this branch needs an applicable Xingyao
            // platform, one of the four keys and a successful set. A failed set falls through to
            // the later routes.
            if (XingyaoQuickSwitch.IsApplicable(_hw)
                && key is "winkey" or "fnkey" or "copilot" or "touchpad"
                && XingyaoQuickSwitch.TrySet(key, on, out var xingDetail))
            {
                Logger.WriteLine("[xingyao-quick] " + xingDetail);
                return true;
            }
            // USB charging uses the absolute GCU switch only while GCU is connected. Otherwise the
            // EC branch below takes every usb request, so usb never reaches the generic service
            // switch.
            if (string.Equals(key, "usb", StringComparison.OrdinalIgnoreCase) && _service != null && _hw?.IsGcuConnected == true)
            {
                var u = await _service.SwitchUsbCharger(on).ConfigureAwait(false);
                Logger.WriteError($"[usb] GCU 绝对开关 {(on ? "开" : "关")} ⇒ {u}");
                return u;
            }
            if (string.Equals(key, "usb", StringComparison.OrdinalIgnoreCase))
            {
                if (_service != null)
                {
                    var u = _service.SwitchUsbViaEc(on);
                    Logger.WriteError($"[usb] EC 电平写 {(on ? "开" : "关")} ⇒ {u}");
                    return u;
                }
                // Without a service, the EC write is judged by its readback. Config and
                // QuickSwitches are updated, and true is returned, only when the readback
                // confirms, even if the write itself reported success.
                var okWrite = NucQuickSwitches.TrySetUsbChargingLevel(on, out var readbackConfirmed);
                if (readbackConfirmed)
                {
                    AppConfig.Set("usb_charge", on ? 1 : 0);
                    AppConfig.Flush();
                    if (_hw != null) _hw.QuickSwitches["usb"] = on;
                }
                Logger.WriteError($"[usb] EC 电平写（无服务实例）{(on ? "开" : "关")} ⇒ 写={okWrite} 确认={readbackConfirmed}");
                return readbackConfirmed;
            }
            // No earlier route claimed the key. The EC switch returns false for unlisted keys, for
            // Obtaza and on failure, which leaves the service a chance.
            if (TrySetEcQuickSwitch(key, on, out var ecDetail))
            {
                Logger.WriteError($"[gcu-ec] 快捷开关 {key}={on}：{ecDetail}");
                return true;
            }
            if (_service == null) return false;
            return string.Equals(key, "fanboost", StringComparison.OrdinalIgnoreCase)
                ? await _service.SwitchFanBoost(on).ConfigureAwait(false)
                : await _service.SwitchQuick(key, on).ConfigureAwait(false);
        }
        catch { return false; }
    }

    /// <summary>色彩校准档位 1..4</summary>
    internal async Task<bool> SetColorCalibrationAsync(int mode)
    {
        try
        {
            // NUC/UMI 不走 GCU-MQTT ⇒ 仅支持恢复出厂 ICC / 清除 ICC
            if (_hw?.IsNucUmiFamily == true)
            {
                // On NUC/UMI only level 1 or lower is accepted. A bound factory ICC is applied if
                // its file exists; otherwise all ICC is cleared and true is returned. Higher
                // levels return false.
                if (mode <= 1)
                {
                    var factoryIcc = IccHelper.EnsureFactoryIccBound();
                    var factoryPath = string.IsNullOrWhiteSpace(factoryIcc)
                        ? ""
                        : Path.Combine(IccHelper.OfficialIccDir, factoryIcc);
                    if (!string.IsNullOrWhiteSpace(factoryPath) && File.Exists(factoryPath))
                        return await Task.Run(() => IccHelper.ApplyIcc(factoryPath)).ConfigureAwait(false);
                    await Task.Run(IccHelper.ClearAllIcc).ConfigureAwait(false);
                    return true;
                }
                return false;
            }
            // GCU-EC 模式或 GCU 未连接：本地应用标准 ICC
            if (GcuEcMode.IsEcMode || _service == null || _hw?.IsGcuConnected != true)
            {
                // Local path for GCU-EC mode, a missing service or no GCU. Levels up to 1 clear
                // ICC. Higher levels need a standard ICC name for that level and an existing file
                // in the official folder, else false. Example: mode 3 with no matching standard
                // file returns false and leaves profiles untouched.
                if (mode <= 1)
                {
                    await Task.Run(IccHelper.ClearAllIcc).ConfigureAwait(false);
                    return true;
                }
                var iccFile = IccHelper.FindStandardIcc(mode);
                if (string.IsNullOrWhiteSpace(iccFile)) return false;
                var iccPath = Path.Combine(IccHelper.OfficialIccDir, iccFile);
                if (!File.Exists(iccPath)) return false;
                return await Task.Run(() => IccHelper.ApplyIcc(iccPath)).ConfigureAwait(false);
            }
            // Reached only with a service and a connected GCU outside EC mode, so the level is
            // sent over GCU.
            return _service != null && await _service.SetColorCalibration(mode).ConfigureAwait(false);
        }
        catch { return false; }
    }

    /// <summary>
    /// The fan tier members delegate to static EcFanTier state, so they work with or without a
    /// hardware object.
    /// </summary>
    internal bool FanTierSupported => EcFanTier.InUse;

    internal bool FanTierAllows(string modeId) => EcFanTier.InUse;

    internal int FanTierCurrent(string modeId) => EcFanTier.ResolveForUi(modeId);

    /// <summary>该档位关掉自动时展示的暂存值；只给“继续使用自定义转速？”提示用，不直接写硬件。</summary>
    internal int FanTierRemembered(string modeId) => EcFanTier.LastTierFor(modeId);

    /// <summary>
    /// Writes the tier for that mode through EcFanTier and returns its result.
    /// </summary>
    internal bool ApplyFanTier(int tier, string modeId) => EcFanTier.TrySet(tier, modeId);

    internal bool GpuOcSupported
    {
        get
        {
            var hw = _hw;
            // A discrete GPU is required. Without a service, both conditions are met by the
            // _service == null terms, so the result is true whenever a discrete GPU exists. With a
            // service, GCU must be connected and at least one capability source must report
            // overclock support.
            if (hw == null || !hw.HasDiscreteGpu) return false;
            // 无服务实例时缺省 true，免把唯一超频入口误杀
            return (WpfBackend.MachineGcuConnected || _service == null)
                && (hw.SupportsGpuOverclock || WpfBackend.CapabilityFlag("OverclockSettings")
                    || hw.GcuGpuOverclockAvailable || _service == null);
        }
    }

    internal async Task<bool> ApplyGpuOverclockAsync(bool on, bool rememberIntent = true)
    {
        try
        {
            // With a service, every decision, including saving the intent, is left to it. Without
            // one, enabling needs the turbo check, while disabling runs in any mode.
            if (_service != null)
            {
                return await _service.ApplyGpuOverclock(on, rememberIntent).ConfigureAwait(false);
            }
            var hw = _hw;
            if (hw == null) return false;
            // 开启必须钉在狂暴；关闭可在任意档执行（清 EC 开关不丢预设值，切回狂暴可一键恢复）
            if (on && !IsGpuOcTurboNow())
            {
                Logger.WriteError("[gpu-oc] 当前档位不是狂暴 ⇒ 不启用超频（记忆保留）");
                return false;
            }
            // EC direct writes run on the thread pool. Initialisation must succeed first. On
            // enable, the saved profile is restored and any offset still reading 0 gets a default
            // (+105 core, +500 memory) before the switch field is written. The switch write alone
            // decides the result.
            var ok = await Task.Run(() =>
            {
                if (!hw.EnsureDirectGpuOverclock())
                {
                    Logger.WriteError("[gpu-oc] EC直写初始化失败");
                    return false;
                }
                if (on)
                {
                    var restored = hw.RestoreDirectGpuOverclockProfile();
                    Logger.WriteError("[gpu-oc] EC直写恢复配置档=" + restored);
                    hw.TryGetDirectGpuOverclockReadback(out var coreNow, out var memNow);
                    if (coreNow == 0)
                    {
                        var set = hw.TrySetDirectGpuOverclockField("GpuCoreClockOffsetOC", 105);
                        Logger.WriteError("[gpu-oc] EC直写默认核心偏移 +105 ⇒ " + set);
                    }
                    if (memNow == 0)
                    {
                        var set = hw.TrySetDirectGpuOverclockField("GpuMemoryClockOffsetOC", 500);
                        Logger.WriteError("[gpu-oc] EC直写默认显存偏移 +500 ⇒ " + set);
                    }
                }
                var switched = hw.TrySetDirectGpuOverclockField("OverClockingSwitch", on ? 1 : 0);
                Logger.WriteError("[gpu-oc] EC直写开关=" + on + " ⇒ " + switched);
                return switched;
            }).ConfigureAwait(false);
            // The intent is stored only after a successful write with rememberIntent set, so a
            // failed enable leaves the earlier intent unchanged.
            if (ok && rememberIntent)
                WelvolinService.SaveGpuOcIntent(on);
            return ok;
        }
        catch { return false; }
    }

    /// 优先 Service GCU 路径；开启时偏移超出 GCU 范围则先走 NVAPI P0 写入。
    /// 无服务实例时回退 EC 直写。
    internal async Task<bool> ApplyGpuOverclockValuesAsync(bool on, int core, int memory)
    {
        try
        {
            var hw = _hw;
            if (hw == null) return false;
            // Range checks apply only when the hardware reports a real range (max > min). Example:
            // with range -200..250, core 300 sets coreOut, while an unreported 0..0 range never
            // flags anything.
            var coreOut = hw.GpuCoreOffsetMaximum > hw.GpuCoreOffsetMinimum
                && (core > hw.GpuCoreOffsetMaximum || core < hw.GpuCoreOffsetMinimum);
            var memOut = hw.GpuMemoryOffsetMaximum > hw.GpuMemoryOffsetMinimum
                && (memory > hw.GpuMemoryOffsetMaximum || memory < hw.GpuMemoryOffsetMinimum);
            // Out-of-range values go through NVAPI P0 only when enabling with a service. On NVAPI
            // success, GCU overclocking is switched off with zero offsets. On failure, the GCU
            // call below still runs with the same values.
            if (on && _service != null && (coreOut || memOut))
            {
                var nvOk = NvapiPStates.TrySetP0Offsets(core, memory, out var nCore, out var nMem);
                Logger.WriteError($"[gpu-oc] 自定义超范围 ⇒ NVAPI P0 core={core} mem={memory} "
                    + $"ok={nvOk} 回读={nCore}/{nMem}");
                if (nvOk)
                {
                    // NVAPI 已生效：GCU 侧关闭超频开关，避免二次覆盖
                    await _service.ApplyGcuGpuOverclock(false, 0, 0).ConfigureAwait(false);
                    return true;
                }
            }
            if (_service != null)
                return await _service.ApplyGcuGpuOverclock(on, core, memory).ConfigureAwait(false);
            // The no-service fallback writes the given offsets without range checks before the
            // switch. Their write results are only logged, and the switch write decides the return
            // value.
            return await Task.Run(() =>
            {
                if (!hw.EnsureDirectGpuOverclock())
                {
                    Logger.WriteError("[gpu-oc] EC直写初始化失败");
                    return false;
                }
                if (on)
                {
                    var coreSet = hw.TrySetDirectGpuOverclockField("GpuCoreClockOffsetOC", core);
                    var memorySet = hw.TrySetDirectGpuOverclockField("GpuMemoryClockOffsetOC", memory);
                    Logger.WriteError($"[gpu-oc] EC直写自定义 core={core} mem={memory} ⇒ {coreSet}/{memorySet}");
                }
                var ok = hw.TrySetDirectGpuOverclockField("OverClockingSwitch", on ? 1 : 0);
                Logger.WriteError("[gpu-oc] EC直写开关=" + on + " ⇒ " + ok);
                return ok;
            }).ConfigureAwait(false);
        }
        catch { return false; }
    }

    // 开机按记忆重放显卡超频
    private int _gpuOcReplayDone;
    /// <summary>
    /// _gpuOcReplayDone ends replay for the rest of this process, _gpuOcReplayStarted lets only one
    /// replay run at a time, and _gpuOcReplayAttempts counts calls that passed that guard.
    /// </summary>
    private int _gpuOcReplayStarted;
    private int _gpuOcReplayAttempts;
    internal async Task<bool> ReplayGpuOcOnStartupAsync()
    {
        // Returns false when replay is done or already running. Done is set when the intent is
        // off, on success, or once attempts pass 3: calls one to three proceed, and the fourth
        // increments the count to 4 and only marks done. A missing capability or a non-turbo mode
        // returns without marking done, so a later call can retry.
        if (Volatile.Read(ref _gpuOcReplayDone) == 1) return false;
        if (Interlocked.CompareExchange(ref _gpuOcReplayStarted, 1, 0) != 0) return false; // 并发守卫
        try
        {
            if (Interlocked.Increment(ref _gpuOcReplayAttempts) > 3)
            {
                Volatile.Write(ref _gpuOcReplayDone, 1);
                Logger.WriteLine("[gpu-oc] 开机重放：本次开机已尝试 3 次 ⇒ 不再重放");
                return false;
            }
            if (!WelvolinService.GpuOcIntentOn) { Volatile.Write(ref _gpuOcReplayDone, 1); Logger.WriteLine("[gpu-oc] 开机重放：记忆为关 ⇒ 跳过"); return false; }
            if (!GpuOcSupported)
            {
                Logger.WriteLine("[gpu-oc] 开机重放：暂未拿到超频能力位 ⇒ 稍后再判");
                return false;
            }       // 能力位未就绪不可视作“不支持”后永久放弃
            if (!IsGpuOcTurboNow())
            {
                // 档位回读可能尚未就绪 ⇒ 等待后刷新再判
                await Task.Delay(3000).ConfigureAwait(false);
                try { await RefreshCurrentModeAsync().ConfigureAwait(false); } catch { }
            }
            if (!IsGpuOcTurboNow())
            {
                // 设备当前非狂暴 ⇒ 放弃恢复；记忆保留
                Logger.WriteError("[gpu-oc] 开机重放：当前不是狂暴档 ⇒ 不重放（记忆保留）");
                return false;
            }
            // 失败不永久锁死，下次进入可重试
            var ok = await ApplyGpuOverclockAsync(true).ConfigureAwait(false);
            // A failed enable gets one retry after 1 s. Both calls pass rememberIntent true, so
            // success rewrites the stored intent.
            if (!ok) { await Task.Delay(1000).ConfigureAwait(false); ok = await ApplyGpuOverclockAsync(true).ConfigureAwait(false); }
            if (ok) Volatile.Write(ref _gpuOcReplayDone, 1);
            Logger.WriteError("[gpu-oc] 开机重放：按记忆开启显卡超频 ⇒ " + ok);
            return ok;
        }
        catch (Exception ex) { Logger.WriteLine("[gpu-oc] 开机重放失败：" + ex.Message); return false; }
        finally { Interlocked.Exchange(ref _gpuOcReplayStarted, 0); }
    }

    internal bool IsGpuOcAlreadyApplied(int core, int mem)
    {
        try
        {
            var hw = _hw;
            // False when the hardware reports overclocking off. Without a service, the EC readback
            // must match both offsets exactly; with one, the hardware's effective offsets are
            // compared. Example: 105/500 requested with a readback of 105/0 gives false.
            if (hw == null || !hw.GpuOverclockEnabled) return false;
            if (_service == null)
            {
                // 无服务实例：改用 EC 直读回读偏移
                if (!hw.TryGetDirectGpuOverclockReadback(out var ecCore, out var ecMem)) return false;
                return ecCore == core && ecMem == mem;
            }
            return hw.EffectiveGpuCoreClockOffset == core && hw.EffectiveGpuMemoryClockOffset == mem;
        }
        catch { return false; }
    }

    private bool IsGpuOcTurboNow()
    {
        var hw = _hw;
        if (hw == null) return false;
        // Turbo means visual mode 1 from CurrentMode, which may read the EC register, or whatever
        // GpuOcModeIsTurbo reports for this hardware.
        return CurrentMode == 1 || WelvolinService.GpuOcModeIsTurbo(hw);
    }

    internal async Task<bool> ApplyDisplayEffectAsync(bool on, string mode)
    {
        if (_hw?.IsNucUmiFamily == true)
        {
            // NUC/UMI: an explicit mode wins, then the saved display_effect_mode, then VibrantMode
            // when turning on. Turning off resets software colour.
            var effect = string.IsNullOrWhiteSpace(mode)
                ? (AppConfig.GetString("display_effect_mode") ?? "")
                : mode;
            if (on)
            {
                if (string.IsNullOrWhiteSpace(effect)) effect = "VibrantMode";
                var ok = SoftwareColorEnhancement.Apply(effect);
                Logger.WriteLine($"[nuc-color] software color effect mode={effect} ok={ok}");
                return ok;
            }
            var reset = SoftwareColorEnhancement.Reset();
            Logger.WriteLine($"[nuc-color] software color reset ok={reset}");
            return reset;
        }

        // Elsewhere the switch is set first. Turning off only refreshes status. Turning on falls
        // back to the hardware's DisplayEffectMode and fails if that is empty too.
        if (!await SetDisplayEffectSwitchAsync(on).ConfigureAwait(false)) return false;
        if (!on)
        {
            await RequestDisplayEffectStatusAsync().ConfigureAwait(false);
            return true;
        }
        if (string.IsNullOrWhiteSpace(mode)) mode = _hw?.DisplayEffectMode;
        if (string.IsNullOrWhiteSpace(mode)) return false;
        // Up to 6 attempts, each after 160 ms, apply the profile and request status. On the first
        // success the profile is applied once more after 120 ms, and that result is ignored. The
        // worst case is about 960 ms of delays before returning false.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            await Task.Delay(160).ConfigureAwait(false);
            var applied = await ApplyDisplayEffectProfileAsync(mode).ConfigureAwait(false);
            await RequestDisplayEffectStatusAsync().ConfigureAwait(false);
            if (applied)
            {
                await Task.Delay(120).ConfigureAwait(false);
                await ApplyDisplayEffectProfileAsync(mode).ConfigureAwait(false);
                return true;
            }
        }
        return false;
    }

    internal async Task<bool> SetDisplayEffectSwitchAsync(bool on)
    {
        try
        {
            if (_hw?.IsNucUmiFamily == true)
                return on
                    ? SoftwareColorEnhancement.Apply(AppConfig.GetString("display_effect_mode"))
                    : SoftwareColorEnhancement.Reset();
            // A failed or missing service switch falls back to software colour with the saved
            // mode, so true can mean the software route ran rather than GCU.
            if (_service != null && await _service.SetDisplayEffectSwitch(on).ConfigureAwait(false))
                return true;
            return on
                ? SoftwareColorEnhancement.Apply(AppConfig.GetString("display_effect_mode"))
                : SoftwareColorEnhancement.Reset();
        }
        catch { return false; }
    }

    // ─────────── 灯光 ───────────
    internal async Task<bool> SetKeyboardPowerAsync(bool on)
    {
        try
        {
            // Route order: service, GCU-EC keyboard, single-zone NUC lighting on non-UMI machines,
            // then the EC keyboard channel. On the NUC route, turning on reuses the read
            // brightness when it is above 0, else 3; turning off sends 0 and always reports true.
            if (_service != null)
                return await _service.SetKeyboardPower(on).ConfigureAwait(false);
            if (GcuEcKeyboard.Active)
                return GcuEcKeyboard.ApplyFromSettings(null, on);
            if (_hw?.IsUmiMachine != true && NucKeyboardLighting.IsSingleZone())
            {
                var toggleBrightness = NucKeyboardLighting.TryReadBrightness(out var b) && b > 0 ? b : 3;
                NucKeyboardLighting.Apply("Single", on, on ? toggleBrightness : 0);
                return true;
            }
            return EcKeyboardLight.IsChannelAvailable() && EcKeyboardLight.TrySetPower(on);
        }
        catch { return false; }
    }

    internal async Task<bool> SetLightPowerAsync(string topic, bool on)
    {
        try
        {
            // The keyboard topic goes to SetKeyboardPowerAsync, so it follows the same route
            // order.
            if (string.Equals(topic, "Keyboard/Ctrl", StringComparison.Ordinal))
                return await SetKeyboardPowerAsync(on).ConfigureAwait(false);
            if (_hw?.IsNucUmiFamily == true
                && string.Equals(topic, "HidLightbar/Ctrl", StringComparison.Ordinal))
            {
                // UMI lightbar: a local write, then a status readback. A failed read gives null,
                // which never equals on, so the service is tried as well. The result is local OR
                // remote, so success on either route counts.
                var local = UmiLightbar.SetPower(on);
                // 写后回读校验；不匹配则再经服务下发一次
                bool? readBack = UmiLightbar.TryReadStatus(out var status, out _, out _, out _) ? status : null;
                if (readBack == on)
                    return true;
                var remote = _service != null && await _service.SetLightPower(topic, on).ConfigureAwait(false);
                Logger.WriteError($"[umi-lightbar] 电源回读不匹配 requested={on} read={readBack} local={local} remote={remote}");
                return local | remote;
            }
            if (GcuEcExperimental.LocalFanCurve)
            {
                // With the local fan curve flag set, the three listed topics are written locally
                // with fixed level 4 and speed 0. An unknown topic or a failed write falls through
                // to the service.
                var ok = topic switch
                {
                    "HidLightbar/Ctrl" => IteLightingLocal.TryApplyLightbar("Single", on, 4, 0, -1, out _),
                    "HidLightbar_Hinge/Ctrl" => IteLightingLocal.TryApplyHinge("Single", on, 4, 0, -1, out _),
                    "HidLightbar_Logo/Ctrl" => IteLightingLocal.TryApplyLogo("Single", on, 4, 0, -1, out _),
                    _ => false
                };
                if (ok) return true;
            }
            return _service != null && await _service.SetLightPower(topic, on).ConfigureAwait(false);
        }
        catch { return false; }
    }

    internal async Task<bool> SetKeyboardEffectAsync(string effect)
    {
        try
        {
            // Saved level, speed and colour are read once and passed to every route below.
            var (level, speed, color) = ReadLightArgs("Keyboard/Ctrl", effect, keyboard: true);
            if (_service != null)
                return await _service.SetKeyboardEffect(effect, level, speed, "None", color, true).ConfigureAwait(false);
            if (GcuEcKeyboard.Active)
                return GcuEcKeyboard.ApplyFromSettings(effect, true, level);
            if (_hw?.IsUmiMachine != true && NucKeyboardLighting.IsSingleZone())
            {
                // A missing colour becomes ARGB -1 for the NUC lighting call.
                var argb = color.HasValue ? color.Value.ToArgb() : -1;
                NucKeyboardLighting.Apply(effect, true, level, speed, argb);
                return true;
            }
            // EC 通道只有开关：关闭类效果 ⇒ 关，其余 ⇒ 开
            return EcKeyboardLight.IsChannelAvailable()
                && EcKeyboardLight.TrySetPower(!string.Equals(effect, "Off", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(effect, "None", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(effect, "关闭", StringComparison.Ordinal));
        }
        catch { return false; }
    }

    internal bool SupportsLightbar
    {
        get
        {
            try
            {
                // The experimental local flag alone is enough, even without a hardware object.
                return GcuEcExperimental.LocalLightbar
                    || _hw?.SupportsLightbar == true;
            }
            catch { return false; }
        }
    }

    internal bool SupportsHingeLight => _hw?.SupportsHingeLight == true || GcuEcExperimental.LocalHingeLight;
    internal bool SupportsSyncLight => _hw?.SupportsSyncLight == true;

    /// <summary>把设置页 AppConfig 里 topic/effect 下最近的 Level/Speed/颜色三元组显式传给后端，
    /// 替代服务内置的 Level:4/Speed:1。</summary>
    private static (int Level, int Speed, Color? Color) ReadLightArgs(string topic, string effect, bool keyboard)
    {
        try
        {
            // Obtaza keyboards always get a colour from EffectiveColorArgb, while other keyboards
            // get one only for Single. Non-keyboard topics get a colour for effects that
            // KeyboardFirmwareEffects treats as single-colour. A load failure gives level 4, speed
            // 1 and no colour.
            var s = LightingSettingsStore.Load(topic, effect);
            // Obtaza 键盘：显式 Color 保留 Off/Single 的选中色语义。
            // 其他固件键盘只在 Single 时传颜色。
            Color? color;
            if (keyboard)
                color = (WpfBackend.Hw?.UsesObtaza == true)
                    ? Color.FromArgb(s.EffectiveColorArgb())
                    : (string.Equals(effect, "Single", StringComparison.Ordinal) ? Color.FromArgb(s.ColorArgb) : (Color?)null);
            else
                color = KeyboardFirmwareEffects.IsSingleColorEffect(effect)
                    ? Color.FromArgb(s.ColorArgb) : (Color?)null;
            return (s.Light, s.Speed, color);
        }
        catch { return (4, 1, null); }
    }

    internal async Task<bool> SetHingeEffectAsync(string effect)
    {
        try
        {
            var (level, speed, color) = ReadLightArgs("HidLightbar_Hinge/Ctrl", effect, keyboard: false);
            // With the local hinge flag, ITE is written directly and the service is never tried,
            // even if the local write fails.
            if (GcuEcExperimental.LocalHingeLight)
                return IteLightingLocal.TryApplyHinge(
                    effect, true, level, speed, color.HasValue ? color.Value.ToArgb() : -1, out _);
            return _service != null && await _service.SetLightEffect("HidLightbar_Hinge/Ctrl", effect, level, speed, "None", color, true).ConfigureAwait(false);
        }
        catch { return false; }
    }
    internal async Task<bool> SetSyncEffectAsync(string effect)
    {
        try
        {
            var (level, speed, color) = ReadLightArgs("HidLightbar_Sync/Ctrl", effect, keyboard: false);
            return _service != null && await _service.SetLightEffect("HidLightbar_Sync/Ctrl", effect, level, speed, "None", color, true).ConfigureAwait(false);
        }
        catch { return false; }
    }

    /// <summary>NUC/UMI 灯条本地直写。</summary>
    internal bool ApplyIntelNucLightbar(string effect, int light, Color? color) =>
        _hw?.IsNucUmiFamily == true && UmiLightbar.SetEffect(effect, color, light);

    internal async Task<bool> SetLightbarEffectAsync(string effect)
    {
        try
        {
            var (level, speed, color) = ReadLightArgs("HidLightbar/Ctrl", effect, keyboard: false);
            // On NUC/UMI a null colour is replaced by the saved colour for that effect, and the
            // speed is not passed on this route.
            if (_hw?.IsNucUmiFamily == true)
            {
                if (color == null)
                {
                    try
                    {
                        var settings = LightingSettingsStore.Load("HidLightbar/Ctrl", effect);
                        color = Color.FromArgb(settings.ColorArgb);
                    }
                    catch { }
                }
                return UmiLightbar.SetEffect(effect, color, level);
            }
            // With the local lightbar flag, the ITE result is final and the service is skipped.
            if (GcuEcExperimental.LocalLightbar)
                return IteLightingLocal.TryApplyLightbar(
                    effect, true, level, speed, color.HasValue ? color.Value.ToArgb() : -1, out _);
            return _service != null && await _service.SetLightEffect("HidLightbar/Ctrl", effect, level, speed, "None", color, true).ConfigureAwait(false);
        }
        catch { return false; }
    }
    internal async Task<bool> SetLogoEffectAsync(string effect)
    {
        try
        {
            var (level, speed, color) = ReadLightArgs("HidLightbar_Logo/Ctrl", effect, keyboard: false);
            if (GcuEcExperimental.LocalLogoLight)
                return IteLightingLocal.TryApplyLogo(
                    effect, true, level, speed, color.HasValue ? color.Value.ToArgb() : -1, out _);
            return _service != null && await _service.SetLightEffect("HidLightbar_Logo/Ctrl", effect, level, speed, "None", color, true).ConfigureAwait(false);
        }
        catch { return false; }
    }

    /// <summary>
    /// The experimental GCU-EC flag selects which pending record is read: since the last mark, or
    /// this boot. PendingGpuTarget uses the same split, so the two stay consistent.
    /// </summary>
    internal bool HasPendingGpuRestart => GcuEcExperimental.Enabled
        ? GpuRestartVerifier.HasPendingSinceMark()
        : GpuRestartVerifier.HasPendingThisBoot();
    internal int PendingGpuTarget => GcuEcExperimental.Enabled
        ? GpuRestartVerifier.PendingTargetSinceMark
        : GpuRestartVerifier.PendingTarget;
    /// <summary>
    /// Both methods flush AppConfig straight after updating the verifier.
    /// </summary>
    internal void MarkGpuRestartPending(int targetMode) { GpuRestartVerifier.MarkPending(targetMode); AppConfig.Flush(); }
    internal void ClearGpuRestartPending() { GpuRestartVerifier.Clear(); AppConfig.Flush(); }

    /// <summary>当前显卡模式：服务缓存优先，缺失时读 UEFI 显示模式。</summary>
    internal int CurrentGpuMode
    {
        get
        {
            var m = _service?.CurrentGpuMode ?? -1;
            if (m >= 0) return m;
            // 订阅推送前 CurrentGpuMode 仍 -1 ⇒ 直读 UEFI 显示模式
            try
            {
                // UEFI fallback: the raw mode is cast to byte and decoded with the AMD flag taken
                // from the hardware or the CPU vendor. An unknown decode, or a mapping below 0,
                // gives -1.
                if (UefiGpuMux.TryRead(out var dmode, out _, out _))
                {
                    var isAmd = _hw?.IsAmdPlatformForLimits == true || CpuVendor.IsAmd;
                    if (GpuRouteInference.DecodeOemDisplayMode((byte)dmode, isAmd) is { } decoded)
                    {
                        var mapped = GpuRouteInference.ToGpuMode(decoded);
                        if (mapped >= 0) return mapped;
                    }
                }
            }
            catch { /* UEFI 读失败不致命 */ }
            return -1;
        }
    }
    internal bool CanSwitchGpuMode(int mode) { try { return _hw?.CanSwitchGpuMode(mode) == true; } catch { return false; } }

    /// <summary>GCU 显卡模式编号：0 集显，1 混合（自动切换）。</summary>
    internal const int GcuModeIgpu = 0;
    internal const int GcuModeAuto = 1;

    /// <summary>仅集显省电模式的“自动”编号（0 开 / 1 关 / 3 自动）。</summary>
    internal const int IgpuOnlySaveModeAuto = 3;

    /// <summary>免重启热切换只在混合模式下、且机型支持时可用。</summary>
    internal static bool SupportsGpuHotSwap(int currentMode) => currentMode == GcuModeAuto && WpfBackend.SupportsGpuHotSwap;

    /// <summary>GCU 上报的仅集显省电模式；未上报为 null。</summary>
    internal int? IgpuSaveMode => _hw?.IgpuOnlySaveMode is >= 0 and var mode ? mode : null;

    /// <summary>当前控制面（WelvolinHw.ActiveBackend）。</summary>
    internal WelvolinBackendKind ActiveBackend
    {
        // No hardware object, or an exception, reports the GCU MQTT kind, so IsNonGcuBackend reads
        // false in both cases.
        get { try { return _hw?.ActiveBackend ?? WelvolinBackendKind.WelvolinGcuMqtt; } catch { return WelvolinBackendKind.WelvolinGcuMqtt; } }
    }

    /// <summary>GCU 不通信但已识别出后端（含 Obtaza 兼容壳）。</summary>
    internal bool IsNonGcuBackend
    {
        get
        {
            var k = ActiveBackend;
            // Example: an Obtaza backend kind returns true, while None or GCU MQTT returns false.
            return k != WelvolinBackendKind.WelvolinGcuMqtt && k != WelvolinBackendKind.None;
        }
    }

    internal bool IsGcuConnected { get { try { return _hw?.IsGcuConnected == true; } catch { return false; } } }

    internal bool IsReconnecting { get { try { return _hw?.IsReconnecting == true; } catch { return false; } } }

    /// <summary>会话已建却尚无真数据。</summary>
    internal bool IsSessionAwaitingSubscribe { get { try { return _hw?.IsSessionAwaitingSubscribe == true; } catch { return false; } } }

    /// <summary>曾完成过至少一次连接尝试（<see cref="WelvolinHw.ConnectionGeneration"/>&gt;0）；区分初次连接等待与过期。</summary>
    internal bool EverConnected { get { try { return (_hw?.ConnectionGeneration ?? 0) > 0; } catch { return false; } } }

    internal bool IsObtaza { get { try { return _hw?.UsesObtaza == true; } catch { return false; } } }

    /// <summary>Obtaza：切 VDisplay 显卡模式（mode 2 ⇒ 1，其余 ⇒ 0）</summary>
    internal bool SwitchGpuModeObtaza(int mode, out bool confirmed)
    {
        confirmed = false;
        try
        {
            if (_hw == null) return false;
            // Example: mode 2 sends 1, and modes 0 or 1 send 0.
            var vdisp = mode == 2 ? 1 : 0;
            return _hw.TrySetGpuModeViaBackend(vdisp, out confirmed);
        }
        catch { return false; }
    }

    /// <summary>显卡模式切换 → GCU-MQTT</summary>
    internal async Task<bool> SwitchGpuModeAsync(int mode)
    {
        try
        {
            // The second argument is passed as false on this route. Without a service the result
            // is false.
            return _service != null && await _service.SwitchGpuMode(mode, false).ConfigureAwait(false);
        }
        catch { return false; }
    }

    /// <summary>不立即切换：EC 记忆目标档，下次进系统前兑现</summary>
    internal async Task<bool> RequestGpuModeRestartAsync(int mode)
    {
        try
        {
            // False without a service; no local route is tried.
            return _service != null && await _service.RequestGpuModeRestartAsync(mode).ConfigureAwait(false);
        }
        catch { return false; }
    }

    /// <summary>刷新显卡模式状态</summary>
    internal async Task RefreshGpuModeAsync()
    {
        try { if (_service != null) await _service.RefreshGpuModeStatus().ConfigureAwait(false); } catch { }
    }

    internal bool QuickState(string key)
    {
        // Entries younger than 4 s are returned under the lock. Otherwise the core read runs
        // outside the lock, so concurrent misses may each read and the last store wins. Example:
        // an entry stored at tick 10000 is served at 13999 and read again at 14000.
        var now = Environment.TickCount64;
        lock (_quickStateCacheGate)
        {
            if (_quickStateCache.TryGetValue(key, out var cached)
                && now - cached.WriteTick < QuickStateCacheMs)
                return cached.State;
        }
        bool state = QuickStateCore(key);
        lock (_quickStateCacheGate)
            _quickStateCache[key] = (state, now);
        return state;
    }

    internal void InvalidateQuickState(string? key = null)
    {
        lock (_quickStateCacheGate)
        {
            // A null or empty key clears every entry; otherwise only that key is removed, ignoring
            // case.
            if (string.IsNullOrEmpty(key))
                _quickStateCache.Clear();
            else
                _quickStateCache.Remove(key);
        }
    }

    private bool QuickStateCore(string key)
    {
        // winupdate is the only key answered without a hardware object. Every other key returns
        // false when _hw is null, so the later _hw dereferences can rely on it being set.
        if (_hw == null && !string.Equals(key, "winupdate", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(key, "winupdate", StringComparison.OrdinalIgnoreCase))
            return WindowsUpdateGuard.IsDisabled() == true;
        // 触控板：读系统精确式触控板注册表状态，外部切换也能追踪
        if (string.Equals(key, "touchpad", StringComparison.OrdinalIgnoreCase))
            try
            {
                // When the registry value exists it decides the answer. If it is absent or
                // unreadable, the key falls through to the later sources, ending at the
                // QuickSwitches cache.
                var touchpadEnabled = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad\Status", "Enabled", null);
                if (touchpadEnabled != null) return Convert.ToInt32(touchpadEnabled) != 0;
            }
            catch { /* 注册表读无权限降级 cache */ }
        // 摄像头：以 PnP 回写的真实状态为准
        if (string.Equals(key, "webcam", StringComparison.OrdinalIgnoreCase))
        {
            // -1 means no PnP state yet, so webcam then continues to the generic sources.
            var cached = Volatile.Read(ref _cameraQuickState);
            if (cached >= 0) return cached == 1;
        }
        // A radio key is answered only when the switch is available and the read succeeds;
        // otherwise it falls through.
        if (string.Equals(key, "wifi", StringComparison.OrdinalIgnoreCase)
            && RadioSwitch.Available(RadioSwitchKind.WiFi) && RadioSwitch.TryGet(RadioSwitchKind.WiFi, out var wifiOn, out _))
            return wifiOn;
        if (string.Equals(key, "bt", StringComparison.OrdinalIgnoreCase)
            && RadioSwitch.Available(RadioSwitchKind.Bluetooth) && RadioSwitch.TryGet(RadioSwitchKind.Bluetooth, out var bluetoothOn, out _))
            return bluetoothOn;

        // 系统级语义源优先于 GCU-MQTT 缓存
        var sys = ReadSystemQuick(key);
        // Keys answered here never reach the hardware-specific checks below.
        if (sys != null) return sys.Value;
        if (XingyaoQuickSwitch.IsApplicable(_hw) && XingyaoQuickSwitch.TryGet(key, out var xingyaoOn, out _))
            return xingyaoOn;

        if (string.Equals(key, "logolight", StringComparison.OrdinalIgnoreCase) && _hw.UsesObtaza)
        {
            if (_hw.TryReadLogoLightViaBackend(out var backendLogo)) return backendLogo;
        }
        // Obtaza：FanBoost 读后端状态，不用 MQTT 缓存
        if (string.Equals(key, "fanboost", StringComparison.OrdinalIgnoreCase))
        {
            // Fanboost sources in order: Obtaza's static backend flag, the NUC/UMI in-memory
            // switch, EC byte 0x751 bit 0x40 when GCU is down, then the hardware's FanBoost value.
            if (_hw.UsesObtaza) return WelvolinHw.FanBoostActive;
            // NUC/UMI：强冷开关是内存开关
            if (_hw.IsNucUmiFamily)
                return _hw.QuickSwitches.TryGetValue("fanboost", out var nucFb) && nucFb;
            // GCU 不通时读 EC 强冷位
            if (!_hw.IsGcuConnected && AcpiDriverEc.TryReadByte(0x751, out var fb))
                return (fb & 0x40) != 0;
            return _hw.FanBoost;
        }
        if (string.Equals(key, "winkey", StringComparison.OrdinalIgnoreCase)
            && NucQuickSwitches.TryReadWinKeyLock(out var liveWinKey))
            return liveWinKey;
        // EC copilot 位读回
        if (string.Equals(key, "copilot", StringComparison.OrdinalIgnoreCase))
        {
            // Copilot is read only from EC byte 0x728 bit 0x04. A failed read gives false, with no
            // fallback to the cache.
            return AcpiDriverEc.TryReadByte(0x728, out var b) && (b & 0x04) != 0;
        }
        if (string.Equals(key, "usb", StringComparison.OrdinalIgnoreCase))
        {
            // The hardware's USB value is used once it has been seen; before that, the saved
            // usb_charge config applies, defaulting to off.
            if (_hw?.UsbChargerSeen == true) return _hw.UsbCharger;
            return AppConfig.Get("usb_charge", 0) != 0;
        }
        if (string.Equals(key, "acrecovery", StringComparison.OrdinalIgnoreCase))
        {
            // EC byte 0x726 bit 0x08 wins when readable; otherwise the cached acrecovery switch is
            // used, defaulting to off.
            if (AcpiDriverEc.TryReadByte(0x726, out var hv))
                return (hv & 0x08) != 0;
            return _hw?.QuickSwitches.TryGetValue("acrecovery", out var ar) == true && ar;
        }
        if (string.Equals(key, "highperf", StringComparison.OrdinalIgnoreCase))
        {
            if (_hw?.IsGcuConnected == true && !_hw.UsesObtaza && !_hw.IsNucUmiFamily
                && _hw.DgpuGeneration == DgpuGenerationKind.Unknown && _hw.QuickSwitches.TryGetValue("highperf", out var cachedHp))
                return cachedHp;
            return AppConfig.Get("bd_power_overlay", 1) != 0;
        }
        if (string.Equals(key, "gcuosd", StringComparison.OrdinalIgnoreCase))
            return _hw != null && _hw.QuickSwitches.TryGetValue("osd", out var go) && go;
        if (string.Equals(key, "osd", StringComparison.OrdinalIgnoreCase))
            return AppConfig.Get("lm_osd_enabled", 1) != 0;
        if (string.Equals(key, "apuboost", StringComparison.OrdinalIgnoreCase))
        {
            var prime = PerfModeService.Instance;
            return prime?.ApuAntiDegradeEnabled == true;
        }
        // Any other key falls back to the cached switch, and a missing entry reads as off.
        return _hw.QuickSwitches.TryGetValue(key, out var v) && v;
    }

    // Core 里的系统级 helper 经反射调用，类型只查一次并缓存
    private static readonly Type? ShellType = typeof(WelvolinHw).Assembly.GetType("CalleVel.Helpers.ShellPersonalization");

    /// <summary>
    /// Both types are looked up by full name in the assembly that holds WelvolinHw. A null type
    /// makes the reflected calls return null, so their keys read as unhandled.
    /// </summary>
    private static readonly Type? SleepType = typeof(WelvolinHw).Assembly.GetType("CalleVel.Helpers.PowerSleepGuard");

    /// <summary>系统级快读键 — null ⇒ 未命中</summary>
    internal static bool? ReadSystemQuick(string key)
    {
        try
        {
            // The switch answers exact-case keys, and the case-insensitive checks after it catch
            // other casings. Any key starting with sleep goes to the reflected reader with the AC
            // scope. Unmatched keys and exceptions give null.
            switch (key)
            {
                case "capslock":
                    return NativeLockKey.IsCapsLockOn();
                case "numpad":
                    return NativeLockKey.IsNumLockOn();
                case "transparency":
                    return InvokeBool(ShellType, "IsTransparencyEnabled");
                case "darktheme":
                    return InvokeBool(ShellType, "IsDarkTheme");
            }
            if (string.Equals(key, "micmute", StringComparison.OrdinalIgnoreCase))
                return AudioEndpointMic.IsMuted;
            if (string.Equals(key, "capslock", StringComparison.OrdinalIgnoreCase))
                return NativeLockKey.IsCapsLockOn();
            if (string.Equals(key, "numpad", StringComparison.OrdinalIgnoreCase))
                return NativeLockKey.IsNumLockOn();
            if (string.Equals(key, "apuboost", StringComparison.OrdinalIgnoreCase))
                return PerfModeService.ApuAntiDegradeStaticEnabled;
            if (string.Equals(key, "highperf", StringComparison.OrdinalIgnoreCase))
                return AppConfig.Get("bd_power_overlay", 1) != 0;
            if (key.StartsWith("sleep", StringComparison.OrdinalIgnoreCase))
            {
                return InvokeSleepRead(key, SleepScopeAc());
            }
        }
        catch { }
        return null;
    }

    internal static bool? SetSystemQuick(string key, bool on)
    {
        try
        {
            // Exact-case keys are set here. highperf reports true after the overlay setter runs,
            // and webcam and camera share the PnP route, with the result logged.
            switch (key)
            {
                case "micmute":
                    return AudioEndpointMic.TrySetMute(on, out _);
                case "capslock":
                    return NativeLockKey.TrySetCapsLock(on, out _);
                case "numpad":
                    return NativeLockKey.TrySetNumLock(on, out _);
                case "apuboost":
                    return PerfModeService.SetApuAntiDegradeStatic(on);
                case "highperf":
                    PerfModeService.SetWindowsPowerOverlayEnabledStatic(on);
                    return true;
                case "transparency":
                    return InvokeBool(ShellType, "SetTransparencyEnabled", on);
                case "darktheme":
                    return InvokeBool(ShellType, "SetDarkTheme", on);
                case "webcam":
                case "camera":
                {
                    var ok = CameraPnpControl.TrySetEnabled(on, out _, out var pnpDetail);
                    Logger.WriteError($"[camera] PnP {(on ? "启用" : "禁用")} ⇒ {ok} · {pnpDetail}");
                    return ok;
                }
            }
            if (string.Equals(key, "micmute", StringComparison.OrdinalIgnoreCase))
                return AudioEndpointMic.IsMuted;
            if (string.Equals(key, "capslock", StringComparison.OrdinalIgnoreCase))
                return NativeLockKey.IsCapsLockOn();
            if (string.Equals(key, "numpad", StringComparison.OrdinalIgnoreCase))
                return NativeLockKey.IsNumLockOn();
            if (string.Equals(key, "apuboost", StringComparison.OrdinalIgnoreCase))
                return PerfModeService.ApuAntiDegradeStaticEnabled;
            if (string.Equals(key, "highperf", StringComparison.OrdinalIgnoreCase))
                return AppConfig.Get("bd_power_overlay", 1) != 0;
            // 睡眠防护：经反射写
            if (key.StartsWith("sleep", StringComparison.OrdinalIgnoreCase))
            {
                // The reflected TrySetEnabled receives the key, the value, the AC scope and a null
                // fourth argument. Null comes back when the method is missing, and only a returned
                // true counts as success.
                var m = SleepType?.GetMethod("TrySetEnabled", BindingFlags.Static | BindingFlags.Public);
                if (m == null) return null;
                var result = m.Invoke(null, new object?[] { key, on, SleepScopeAc(), null });
                return result is bool r && r;
            }
        }
        catch { }
        return null;
    }

    /// <summary>bool 反射调用 — null ⇒ 类型或方法缺</summary>
    private static bool? InvokeBool(Type? type, string name, params object[] args)
    {
        var m = type?.GetMethod(name, BindingFlags.Static | BindingFlags.Public);
        // The default of bool? is null, so a missing type or method, or a non-bool result, gives
        // null rather than false.
        return m?.Invoke(null, args) is bool b ? b : default;
    }

    private static bool SleepScopeAc()
    {
        // A config value of 1, the default, means AC scope, and a config failure also falls back
        // to AC.
        try { return AppConfig.Get("sleep_scope_ac", 1) != 0; }
        catch { return true; }
    }

    private static bool? InvokeSleepRead(string key, bool ac)
    {
        // Same null rules as InvokeBool: a missing sleep helper reports the key as unhandled.
        var m = SleepType?.GetMethod("ReadEnabled", BindingFlags.Static | BindingFlags.Public);
        return m?.Invoke(null, new object[] { key, ac }) is bool b ? b : default;
    }

    internal string Snapshot()
    {
        var hw = _hw;
        // Without hardware, the snapshot shows LastError, or a localized not-connected text when
        // that is empty.
        if (hw == null) return string.IsNullOrEmpty(LastError) ? WpfStrings.L("未连接", "Not connected") : LastError;
        try
        {
            // The connected text comes from WpfBackend, while the unconfirmed suffix comes from
            // this probe's Connected flag, so the two can differ.
            return $"CPU {hw.CpuTemp}℃ · GPU {hw.GpuTemp}" + WpfStrings.L("℃ · 风扇 ", "°C · fans ")
                + $"{hw.CpuFanRpm}/{hw.GpuFanRpm}" + WpfStrings.L(" rpm · 电池 ", " rpm · battery ")
                + $"{hw.BatteryPercent}% · "
                + (WpfBackend.MachineConnected ? WpfStrings.L("已连接", "Connected") : WpfStrings.L("未连接", "Not connected"))
                + (Connected ? "" : WpfStrings.L(" · 连接未确认", " · connection unconfirmed"));
        }
        catch (Exception ex) { return WpfStrings.L("读取异常：", "Read error: ") + ex.GetType().Name; }
    }

    public void Dispose()
    {
        // A second call returns at once. Hardware disposal errors are swallowed and both
        // references cleared, so later members take their null paths.
        if (_disposed) return;
        _disposed = true;
        try { _hw?.Dispose(); } catch { }
        _hw = null;
        _service = null;
        Connected = false;
    }

    /// <summary>
    /// Replaced only by ConnectAsync, the injecting constructor, TryEnableNucUmiLocalReady and
    /// Dispose.
    /// </summary>
    private WelvolinHw? _hw;
    private WelvolinService? _service;   // 服务类 — 所见即所用的 GUI 后端
    private bool _disposed;

    /// <summary>
    /// Compared against Environment.TickCount64 milliseconds in QuickState.
    /// </summary>
    private const int QuickStateCacheMs = 4_000;   // 4s 内快读走缓存

    // QuickState 按 key 缓存，避免同一轮多次读 EC
    private readonly Dictionary<string, (bool State, long WriteTick)> _quickStateCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the cache dictionary; the core hardware read runs outside it.
    /// </summary>
    private readonly object _quickStateCacheGate = new();
    /// <summary>
    /// -1 until a NUC/UMI battery read or set succeeds, after which it holds the last known mode.
    /// </summary>
    private int _nucBatteryMode = -1;
}
